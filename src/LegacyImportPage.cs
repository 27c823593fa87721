/*
 * Walks the user through moving data from a move-package file into the application database in
 * five steps, File, Sections, Preview, Progress and Done, held in _step and redrawn by Render.
 * Loading a file keeps a MovePackageSource open in _package until a new file is loaded, the wizard
 * is reset or the page is disposed. The chosen sections become LegacyImportOptions, whose end date
 * may be trimmed where it overlaps manually entered records, and a rehearsal fills the preview
 * before the real run. The real import runs on a background task after an automatic backup and
 * reports back through BeginInvoke-marshalled callbacks. Other blocking work goes through the
 * modal RunWithWait dialog, and a sync panel on step 1 reruns an import from a stored data file
 * path directly into the database.
 */
namespace JalvaTec;

/// <summary>
/// 이전 자료 가져오기 화면 — 담당자가 만든 `.bjbmove` 이전 파일로 거래처·품목·거래를 옮긴다.
/// 같은 파일을 다시 가져오면 늘어난 자료만 들어온다(이미 들어간 것은 건너뛴다).
/// 흐름: 파일 고르기 → 가져올 자료 고르기 → 미리보기 → 진행 → 결과.
/// 이 화면은 가져오기 전 자동 백업만 하고, 되돌리기(백업으로 복구)는 환경설정 > 백업/복구에서 한다.
/// </summary>
internal sealed class LegacyImportPage : UserControl
{
    /// <summary>
    /// Also used as the caption of the message boxes and of the wait dialog on this page.
    /// </summary>
    internal const string PageTitle = "이전 자료 가져오기";

    /// <summary>
    /// Database handle used by the overlap and cutoff checks, the rehearsal, the real import, the
    /// sync settings and activity logging. The page never disposes it.
    /// </summary>
    private readonly AppDb _db;
    /// <summary>
    /// Each Render empties this panel and refills it with the current step's controls. The header
    /// above it and the navigation row below it stay in place across steps.
    /// </summary>
    private readonly Panel _content = new() { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(4) };
    private readonly Label _stepLabel = new StandardIconLabel
    {
        Dock = DockStyle.Fill, Font = new Font("맑은 고딕", 11f, FontStyle.Bold),
        ForeColor = Accent, TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(6, 0, 0, 0)
    };
    /// <summary>
    /// Created once in the constructor, so their Click handlers are attached exactly once. Render
    /// only changes their visibility, enabled state and text for each step.
    /// </summary>
    private readonly Button _next, _back, _cancelButton;

    /// <summary>
    /// Starts at the enum default, File, so a newly constructed page shows the file step.
    /// </summary>
    private Step _step;

    /// <summary>골라 둔 이전 파일(미리보기·가져오기에 쓴다, DisposePackage로 닫는다).</summary>
    private MovePackageSource? _package;
    /// <summary>파일의 사업자 정보(가져오기 화면 안내에 쓴다).</summary>
    private LegacyCompanyInfo? _companyInfo;
    /// <summary>가져올 자료 묶음(파일에 들어 있는 것만).</summary>
    private List<MoveSection> _sections = new();
    /// <summary>체크한 자료 묶음.</summary>
    private readonly HashSet<MoveSection> _chosen = new();
    /// <summary>자료 묶음별 체크박스.</summary>
    private readonly Dictionary<MoveSection, CheckBox> _sectionChecks = new();
    /// <summary>만들어진 가져오기 옵션(직접 입력한 자료와 기간이 겹칠 때 TO 조정이 들어간다).</summary>
    private LegacyImportOptions _options = new();
    /// <summary>
    /// Set by PrepareImport. A non-empty _rehearsalError replaces the preview with an error note
    /// and keeps [Next] disabled. LoadPackage and ResetWizard clear both fields.
    /// </summary>
    private LegacyResult? _rehearsal;
    private string _rehearsalError = "";
    /// <summary>
    /// Progress-step controls. They stay null until RenderProgress runs, so the progress callback
    /// and AppendLog check for null before touching them.
    /// </summary>
    private ProgressBar? _bar;
    private ListBox? _log;
    private Label? _progText;
    /// <summary>
    /// Full path of the backup made just before the real import. It stays empty when the backup
    /// failed, and in that case the result step hides the backup line.
    /// </summary>
    private string _backupPath = "";
    /// <summary>
    /// Replaced by each StartImport. ConfirmCancel cancels it, and its token is the only
    /// cancellation signal passed to LegacyImportEngine.Run.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Outcome of the real import, written on the UI thread by the final callback in StartImport
    /// (or by ShowResultForTest) and read by RenderDone.
    /// </summary>
    private LegacyResult? _result;
    /// <summary>바로장부에 직접 입력한 자료와 날짜가 겹쳐 정리(TO 조정)했는지 — 완료 화면 안내에 쓴다.</summary>
    private bool _manualOverlap;
    /// <summary>
    /// Rebuilt on every RenderFile. It shows the picked file name in the strong colour, or a muted
    /// placeholder when no package is open.
    /// </summary>
    private Label? _filePicked;

    public LegacyImportPage(AppDb db)
    {
        _db = db;
        BackColor = Color.White;
        // Three rows: an auto-sized header, the content panel that takes all remaining height, and
        // an auto-sized navigation row.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(6) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(layout);

        var header = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
            WrapContents = true, Margin = new Padding(0, 0, 0, 4) };
        header.Controls.Add(UiHelpers.ToolbarTitle("🔀 이전 자료 가져오기",
            "담당자가 만들어 준 '바로장부 이전 파일(.bjbmove)'로 거래처·품목·거래·세금계산서를 옮깁니다.\n" +
            "자동 백업 후 안전하게 가져옵니다."));
        _stepLabel.AutoSize = true;
        _stepLabel.Padding = new Padding(4, 3, 0, 0);
        header.Controls.Add(_stepLabel);
        layout.Controls.Add(header, 0, 0);
        layout.Controls.Add(_content, 0, 1);

        // With right-to-left flow the first control added, [Next], sits at the right edge, and
        // [Back] and [Stop] follow to its left.
        var nav = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false, AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
        _next = UiHelpers.ToolbarPrimaryButton("다음 ▶");
        _next.Click += (_, _) => OnNext();
        _back = UiHelpers.ToolbarButton("◀ 뒤로");
        _back.Click += (_, _) => OnBack();
        _cancelButton = UiHelpers.ToolbarButton("멈추기");
        _cancelButton.Visible = false;
        _cancelButton.Click += (_, _) => ConfirmCancel();
        nav.Controls.Add(_next);
        nav.Controls.Add(_back);
        nav.Controls.Add(_cancelButton);
        layout.Controls.Add(nav, 0, 2);

        // Draws step 1 straight away, because _step still holds its default value.
        Render();
    }

    private void Render()
    {
        // Every step change ends here. Rendering Step.Progress is what starts the import, through
        // RenderProgress.
        _content.Controls.Clear();
        _stepLabel.Text = _step switch
        {
            Step.File => "1 / 4단계 · 이전 파일 선택",
            Step.Sections => "2 / 4단계 · 가져올 자료 선택",
            Step.Preview => "3 / 4단계 · 미리보기 (아직 장부는 그대로입니다)",
            Step.Progress => "4 / 4단계 · 가져오는 중",
            Step.Done => "완료",
            _ => ""
        };
        // [Back] shows only on Sections and Preview, [Next] on every step except Progress, and
        // [Stop] only during Progress.
        _back.Visible = _step is Step.Sections or Step.Preview;
        _next.Visible = _step is Step.File or Step.Sections or Step.Preview or Step.Done;
        // [Next] is disabled only on Preview after a failed rehearsal, so the real import cannot
        // follow a failed preview. OnNext repeats the same check.
        _next.Enabled = _step != Step.Preview || _rehearsalError.Length == 0;
        _cancelButton.Visible = _step == Step.Progress;
        // Clears the disabled "stopping…" state that ConfirmCancel leaves behind, so the button is
        // usable again for the next import.
        _cancelButton.Enabled = true;
        _cancelButton.Text = "멈추기";
        // On Preview [Next] starts the import. On Done it reads "close", and OnNext turns that
        // into ResetWizard.
        _next.Text = _step == Step.Preview ? "가져오기 시작 ▶" : _step == Step.Done ? "닫기" : "다음 ▶";

        switch (_step)
        {
            case Step.File: RenderFile(); break;
            case Step.Sections: RenderSections(); break;
            case Step.Preview: RenderPreview(); break;
            case Step.Progress: RenderProgress(); break;
            case Step.Done: RenderDone(); break;
        }
    }

    // ===== 1단계: 파일 고르기 =====
    private void RenderFile()
    {
        // The row counter advances past the sync panel only when that panel exists, so every later
        // row shifts down by one in that case.
        var host = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoScroll = true };
        int row = 0;
        var sync = BuildSyncPanel();
        if (sync != null)
            host.Controls.Add(sync, 0, row++);

        host.Controls.Add(Note("담당자에게 받은 '바로장부 이전 파일'(.bjbmove)을 골라 주세요.\n" +
            "예전 프로그램의 거래처·품목·거래 기록이 이 파일 하나에 들어 있습니다.",
            BodyFont, Ink), 0, row++);

        var pickRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
        var pick = UiHelpers.ToolbarButton("📂 이전 자료 선택");
        pick.Click += (_, _) => PickPackage();
        _filePicked = new StandardIconLabel
        {
            Text = _package == null ? "선택한 파일 없음" : Path.GetFileName(_package.FilePath),
            AutoSize = true, Font = BodyFont, ForeColor = _package == null ? Muted : Ink,
            Padding = new Padding(10, 4, 0, 0)
        };
        pickRow.Controls.Add(pick);
        pickRow.Controls.Add(_filePicked);
        host.Controls.Add(pickRow, 0, row++);

        if (_package != null)
        {
            var summaryBox = new StandardIconGroupBox { Text = "파일 내용", Dock = DockStyle.Top, Font = UiHelpers.HeaderFont,
                Padding = new Padding(14, 8, 14, 12), AutoSize = true, Margin = new Padding(0, 12, 0, 0) };
            var lines = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoSize = true };
            // Lines starting with three spaces are explanation lines from SummaryLines or
            // CompanySummaryText and are drawn muted. All other lines use the strong text colour.
            foreach (var line in SummaryLines(_package.Manifest, _companyInfo))
                lines.Controls.Add(new StandardIconLabel
                {
                    Text = line, AutoSize = true, MaximumSize = new Size(880, 0), Font = BodyFont,
                    ForeColor = line.StartsWith("   ", StringComparison.Ordinal) ? Muted : Ink,
                    Margin = new Padding(0, 4, 0, 0)
                });
            summaryBox.Controls.Add(lines);
            host.Controls.Add(summaryBox, 0, row++);
            host.Controls.Add(Note("[다음]을 누르면 가져올 자료를 고릅니다. 아직 장부에는 아무것도 들어가지 않았습니다."), 0, row);
        }
        else
        {
            host.Controls.Add(Note("파일을 고르면 무엇이 들어 있는지 먼저 보여 줍니다. 아직 장부에는 아무것도 들어가지 않습니다."), 0, row);
        }
        _content.Controls.Add(host);
    }

    internal static List<string> SummaryLines(MoveManifest m, LegacyCompanyInfo? company)
    {
        // CreatedAt is parsed with the invariant culture and shown as yyyy-MM-dd HH:mm. If parsing
        // fails, the raw string is shown unchanged.
        var lines = new List<string>();
        // 만든 날짜·대상 기간
        var createdText = DateTime.TryParse(m.CreatedAt, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var created)
            ? created.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            : m.CreatedAt;
        lines.Add($"· 생성일 : {createdText}");
        // A date range is shown only when both MinDate and MaxDate are present. A cutoff adds an
        // indented line explaining how records before and after it are brought in.
        lines.Add(m.MinDate is { } minDate && m.MaxDate is { } maxDate
            ? $"· 자료 범위 : {minDate:yyyy-MM-dd} ~ {maxDate:yyyy-MM-dd}"
            : "· 자료 범위 : 거래 기록 없음");
        if (m.Cutoff is { } cutoff)
        {
            lines.Add($"· 기준일 : {cutoff:yyyy-MM-dd}");
            lines.Add("   이날부터의 거래는 전표로, 그 이전은 거래처별 미수금·미지급금 한 줄로 들어갑니다.");
        }

        // 담긴 자료 종류별 건수
        var kinds = new List<string>();
        // Related manifest entries are added together. For example, 12 stores and 3 suppliers show
        // as 15 partners. A kind whose combined count is zero is left out, and if every kind is
        // zero one "no data" line is written instead.
        if (m.Count("stores") + m.Count("suppliers") > 0)
            kinds.Add($"거래처 {m.Count("stores") + m.Count("suppliers"):N0}곳");
        if (m.Count("products") > 0)
            kinds.Add($"품목 {m.Count("products"):N0}개");
        if (m.Count("sale_slips") + m.Count("purchase_slips") > 0)
            kinds.Add($"거래 {m.Count("sale_slips") + m.Count("purchase_slips"):N0}건");
        if (m.Count("collections") + m.Count("payments") > 0)
            kinds.Add($"수금·지급 {m.Count("collections") + m.Count("payments"):N0}건");
        if (m.Count("tax_invoices") > 0)
            kinds.Add($"세금계산서 {m.Count("tax_invoices"):N0}장");
        lines.Add("· " + (kinds.Count > 0 ? string.Join(" · ", kinds) : "담긴 자료 없음"));

        var companyText = CompanySummaryText(company);
        // The company text can hold two lines joined by '\n'. Splitting them keeps the indented
        // second line separate, so RenderFile can draw it muted.
        if (!string.IsNullOrEmpty(companyText))
            lines.AddRange(companyText.Split('\n'));
        return lines;
    }

    /// <summary>사업자 정보 줄(묶음에 들어 있을 때만). 정보가 없거나 모두 비어 있으면 빈 문자열이다.</summary>
    internal static string CompanySummaryText(LegacyCompanyInfo? info)
    {
        if (info == null)
            return "";
        // Name, business number and representative are listed if they are non-blank after
        // trimming, joined by " · ". Example: name "A", blank number, representative "B" gives "A
        // · B". If all three are blank but address, phone, fax or account has text, a generic
        // address/contact wording is used. If everything is blank the result is empty.
        var nonEmpty = new[] { info.Name, info.BusinessNumber, info.Representative }
            .Where(x => x.Trim().Length > 0).ToList();
        var hasInfo = nonEmpty.Count > 0
            || new[] { info.Address, info.Phone, info.Fax, info.AccountNumber }.Any(x => x.Trim().Length > 0);
        if (!hasInfo)
            return "";
        var detail = nonEmpty.Count > 0 ? string.Join(" · ", nonEmpty) : "주소·연락처";
        return "· 사업자 정보 : " + detail + "\n"
            + "   가져올 때 환경설정 사업자 정보 중 비어 있는 칸만 채웁니다 (이미 적은 값은 그대로).";
    }

    private void PickPackage()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "바로장부 이전 파일 고르기 (.bjbmove)",
            Filter = "바로장부 이전 파일 (*.bjbmove)|*.bjbmove|모든 파일|*.*"
        };
        // A cancelled dialog leaves the current package untouched. Otherwise LoadPackage replaces
        // it, and the old package is already disposed even if the new file fails to open.
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        LoadPackage(dialog.FileName, showErrors: true);
        Render();
    }

    /// <summary>파일을 열어 사업자 정보와 들어 있는 자료 묶음을 읽는다.</summary>
    private bool LoadPackage(string path, bool showErrors)
    {
        // The previous package is disposed before the new file is opened. After a failed open no
        // package is left, and [Next] on step 1 refuses to continue.
        DisposePackage();
        MovePackageSource? opened = null;
        LegacyCompanyInfo? company = null;
        Exception? error = null;
        // With showErrors the open runs under the wait dialog on a worker thread, and failures
        // arrive through the onError callback. Without it (the test path) the same work runs
        // inline. A failure to read company info is swallowed in both paths and only hides the
        // company lines.
        if (showErrors)
            RunWithWait("이전 파일을 확인하는 중입니다…", () =>
            {
                opened = MovePackage.Open(path);
                try { company = opened.ReadCompanyInfo(); } catch (Exception) { company = null; }
            }, ex => error = ex);
        else
        {
            try
            {
                opened = MovePackage.Open(path);
                try { company = opened.ReadCompanyInfo(); } catch (Exception) { company = null; }
            }
            catch (Exception ex) { error = ex; }
        }
        // A partly opened source is disposed. MovePackageException messages are shown as they are,
        // while other exceptions get a generic "could not open" prefix.
        if (error != null || opened == null)
        {
            opened?.Dispose();
            if (showErrors)
            {
                var message = error is MovePackageException
                    ? error.Message
                    : "파일을 열지 못했습니다.\n" + error?.Message;
                MessageBox.Show(this, message, PageTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return false;
        }
        _package = opened;
        _companyInfo = company;
        // A newly loaded file preselects every section it contains, discarding any choices made
        // for a previous file.
        _sections = MoveImport.SectionsIn(opened);
        _chosen.Clear();
        _chosen.UnionWith(_sections);
        // 파일을 바꾸면 이전 미리보기는 버린다.
        _rehearsal = null;
        _rehearsalError = "";
        return true;
    }

    // ===== 2단계: 가져올 자료 고르기 =====
    private void RenderSections()
    {
        // The checkboxes are rebuilt on every render and keyed by section. Each one takes its
        // checked state from _chosen, so choices survive moving back and forward.
        _sectionChecks.Clear();
        var host = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoScroll = true };
        var box = new StandardIconGroupBox { Text = "가져올 자료 (체크한 것만 가져옵니다)", Dock = DockStyle.Top,
            Font = UiHelpers.HeaderFont, Padding = new Padding(14, 8, 14, 12), AutoSize = true };
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, AutoSize = true };
        // Not null here, because OnNext reaches this step only after checking that a package is
        // open.
        var manifest = _package!.Manifest;
        foreach (var section in _sections)
        {
            var count = MoveImport.CountText(manifest, section);
            var check = new CheckBox
            {
                Text = count.Length > 0 ? $"{MoveImport.Label(section)} — {count}" : MoveImport.Label(section),
                AutoSize = true, Font = BigFont, ForeColor = Ink, Checked = _chosen.Contains(section),
                Margin = new Padding(0, 10, 0, 0)
            };
            _sectionChecks[section] = check;
            panel.Controls.Add(check);
            panel.Controls.Add(new StandardIconLabel
            {
                Text = MoveImport.Description(manifest, section), AutoSize = true,
                MaximumSize = new Size(860, 0), Font = BodyFont, ForeColor = Muted,
                Margin = new Padding(22, 2, 0, 0)
            });
        }
        box.Controls.Add(panel);
        host.Controls.Add(box, 0, 0);
        host.Controls.Add(Note("잘 모르겠으면 그대로 두고 [다음]을 누르세요. 모두 가져오는 것이 기본입니다.\n" +
            "같은 파일을 두 번 가져와도 겹쳐 들어가지 않습니다 (이미 들어간 것은 건너뜁니다).",
            BodyFont, UiTheme.TextSecondary), 0, 1);
        _content.Controls.Add(host);
    }

    private void CollectSections()
    {
        // Returns without touching _chosen when no checkboxes exist, for example when the step was
        // never drawn or PreviewForTest cleared them. An earlier selection is then kept.
        if (_sectionChecks.Count == 0)
            return;
        _chosen.Clear();
        foreach (var (section, check) in _sectionChecks)
            if (check.Checked)
                _chosen.Add(section);
    }

    private bool PrepareImport()
    {
        // Returns false to stay on step 2. The order matters: options are built, the end date may
        // be trimmed for manual overlap, the opening-cutoff check then sees the trimmed options,
        // and only then is the rehearsal run on the final options.
        CollectSections();
        if (_chosen.Count == 0)
        {
            MessageBox.Show(this, "가져올 자료를 하나 이상 체크해 주세요.", PageTitle);
            return false;
        }
        var source = _package!;
        _options = MoveImport.BuildOptions(source, _chosen);
        _manualOverlap = false;

        // 이전 프로그램 자료와 바로장부에 직접 입력한 자료가 같은 기간에 있으면 같은 거래가 두 번 들어가
        // 미수금·미지급금이 틀어진다. TO를 "직접 입력을 시작한 날의 전날"로 줄이는 선택지를 준다.
        var overlaps = LegacyImportEngine.FindManualOverlap(_db, _options);
        // The earliest first-manual date across all overlapping entities sets the cut, one day
        // before it. For example, with manual entries from day D for one entity and day D+5 for
        // another, To becomes D−1. [No] keeps the full range, and [Cancel] stays on step 2.
        if (overlaps.Count > 0)
        {
            // Set as soon as an overlap is found, whether the user answers Yes or No, so the
            // result step always shows the "enter only here from now on" advice in that case.
            _manualOverlap = true;
            var firstManual = overlaps.Min(o => o.FirstManualDate);
            var cutTo = firstManual.AddDays(-1);
            var lines = string.Join("\n", overlaps.Select(o =>
                $"   · {LegacyEntityInfo.Label(o.Entity)}: {o.FirstManualDate:yyyy-MM-dd}부터 직접 입력한 자료가 있습니다"));
            var answer = MessageBox.Show(this,
                "바로장부에 직접 입력한 거래가 있습니다.\n" + lines + "\n\n" +
                "그 날짜부터의 자료까지 가져오면 같은 거래가 두 번 들어가 미수금·미지급금이 틀어질 수 있습니다.\n\n" +
                $"[예]  {cutTo:yyyy-MM-dd}까지만 가져오기 (권장)\n" +
                "[아니요]  모두 가져오기 — 두 프로그램에 같은 거래를 넣지 않은 것이 확실할 때만\n" +
                "[취소]  돌아가기",
                "직접 입력한 자료와 기간이 겹칩니다",
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
            if (answer == DialogResult.Cancel)
                return false;
            if (answer == DialogResult.Yes)
            {
                // 줄인 TO가 파일의 FROM보다 앞이면 가져올 기간이 남지 않는다.
                if (_options.From.HasValue && cutTo < _options.From.Value.Date)
                {
                    MessageBox.Show(this,
                        $"직접 입력을 시작한 날({firstManual:yyyy-MM-dd})이 이 파일의 기준일보다 앞이라 줄일 수 있는 기간이 없습니다.\n" +
                        "담당자에게 문의해 주세요.", PageTitle);
                    return false;
                }
                _options.To = cutTo;
            }
        }
        // 기준일 이전 이월 잔액이 들어 있는 파일이면 이월 잔액 기준일이 어긋나는지 확인하고, 어긋나면 그래도 가져올지 묻는다.
        if (LegacyImportEngine.HasPreBasisOpeningCutoff(_db, source))
        {
            string? conflict = null;
            Exception? error = null;
            // Copies the options reference into a local so the worker-thread lambda uses it.
            var opts = _options;
            RunWithWait("이월 잔액 기준일을 확인하는 중입니다…", () =>
                conflict = LegacyImportEngine.DetectOpeningCutoffConflict(_db, source, opts),
                ex => error = ex);
            if (error != null)
            {
                MessageBox.Show(this, "이전 파일을 확인하지 못했습니다.\n" + error.Message, PageTitle);
                return false;
            }
            if (conflict != null && MessageBox.Show(this, conflict + "\n\n그래도 가져올까요?",
                    "이월 잔액 기준일 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return false;
        }
        // A failed rehearsal still returns true, so the preview step shows the error and keeps
        // [Next] disabled. An exception's message takes priority over a FailureReason on a
        // returned result.
        _rehearsal = null;
        _rehearsalError = "";
        LegacyResult? rehearsal = null;
        Exception? rehearsalError = null;
        var opts2 = _options;
        RunWithWait("미리보기를 만드는 중입니다…\n실제 장부는 그대로 두고 복사본에 먼저 가져와 봅니다. 자료가 많으면 몇 분 걸릴 수 있습니다.",
            () => rehearsal = MoveImport.Rehearse(_db, source, opts2, CancellationToken.None),
            ex => rehearsalError = ex);
        _rehearsal = rehearsal;
        _rehearsalError = rehearsalError?.Message
            ?? (rehearsal is { Failed: true } r ? r.FailureReason : "");
        return true;
    }

    // ===== 3단계: 미리보기 =====
    private void RenderPreview()
    {
        var host = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoScroll = true };
        // With a rehearsal error only the error note is drawn. The rest of the preview needs a
        // successful rehearsal.
        if (_rehearsalError.Length > 0)
        {
            host.Controls.Add(Note("미리보기를 만들지 못했습니다: " + _rehearsalError + "\n" +
                "장부는 그대로입니다. [뒤로]를 눌러 다시 해 보거나, 이 화면을 사진으로 찍어 담당자에게 보내 주세요.",
                BigFont, UiTheme.DangerDark), 0, 0);
            _content.Controls.Add(host);
            return;
        }

        host.Controls.Add(Note("아래처럼 들어갑니다. 아직 장부는 바뀌지 않았습니다.", BigFont, Ink), 0, 0);

        var box = new StandardIconGroupBox { Text = "미리보기 결과", Dock = DockStyle.Top,
            Font = UiHelpers.HeaderFont, Padding = new Padding(14, 8, 14, 12), AutoSize = true,
            Margin = new Padding(0, 8, 0, 0) };
        var lines = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, AutoSize = true };
        // The period line appears only when at least one selected entity counts as a transaction
        // under LegacyEntityInfo.IsTransaction.
        if (_options.Selected.Any(LegacyEntityInfo.IsTransaction))
            lines.Controls.Add(Line("· 가져올 기간 : " + PeriodText(_options), Muted));
        if (_rehearsal != null)
        {
            foreach (var (entity, result) in _rehearsal.ByEntity)
            {
                // Suspected-duplicate and error counts are appended only when above zero. Either
                // one switches the whole line to the warning colour.
                var suspectText = result.Suspect > 0 ? $" · ⚠ 중복 의심 {result.Suspect:N0}" : "";
                var failText = result.Error > 0 ? $" · 오류 {result.Error:N0}" : "";
                lines.Controls.Add(Line(
                    $"· {LegacyEntityInfo.Label(entity)} — 새로 들어옴 {result.Added:N0} · 이미 있음 {result.Duplicate:N0}" +
                    suspectText + failText,
                    result.Suspect > 0 || result.Error > 0 ? UiTheme.WarningDark : Ink));
            }
            // Notes starting with ⚠ are drawn as warnings, and all other notes in the success
            // colour.
            foreach (var note in _rehearsal.Notes)
                lines.Controls.Add(Line(note, note.StartsWith('⚠') ? UiTheme.WarningDark : UiTheme.Success));
            if (_rehearsal.ByEntity.Values.Any(x => x.Suspect > 0))
                lines.Controls.Add(Line("⚠ 중복 의심 = 바로장부에 직접 입력한 것과 같은 날짜·거래처·금액의 자료라 건너뛸 건입니다.",
                    UiTheme.WarningDark));
        }
        box.Controls.Add(lines);
        host.Controls.Add(box, 0, 1);
        host.Controls.Add(Note("[가져오기 시작]을 누르면 먼저 지금 장부를 자동으로 백업한 뒤 가져옵니다. " +
            "문제가 생기면 그 백업으로 되돌릴 수 있습니다.", BodyFont, UiTheme.TextSecondary), 0, 2);
        _content.Controls.Add(host);
    }

    /// <summary>가져오기 옵션의 기간 문자열(한쪽이 비어 있으면 '처음'·'종료'로 보여 준다).</summary>
    private static string PeriodText(LegacyImportOptions o)
    {
        // A missing From shows as "처음" and a missing To as "종료". Example: From set and To null
        // gives "yyyy-MM-dd ~ 종료". When both are null the result is "전체 기간".
        if (o.From != null || o.To != null)
        {
            var to = o.From != null ? o.From.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "처음";
            var toText = o.To != null ? o.To.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "종료";
            return to + " ~ " + toText;
        }
        return "전체 기간";
    }

    // ===== 4단계: 진행 =====
    private void RenderProgress()
    {
        // Lays out a status line, a progress bar and a log list that fills the rest, then starts
        // the import. _step becomes Progress only in OnNext from Preview and in
        // StartImportForTest.
        var host = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        host.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        _progText = new StandardIconLabel
        {
            Dock = DockStyle.Top, AutoSize = true, Font = BigFont, ForeColor = Accent,
            Text = "① 지금 장부를 자동 백업하는 중…"
        };
        host.Controls.Add(_progText, 0, 0);
        _bar = new ProgressBar { Dock = DockStyle.Top, Height = 22, Style = ProgressBarStyle.Continuous,
            Margin = new Padding(0, 6, 0, 6) };
        host.Controls.Add(_bar, 0, 1);

        var logBox = new StandardIconGroupBox { Text = "진행 기록", Dock = DockStyle.Fill,
            Font = UiHelpers.HeaderFont, Padding = new Padding(6) };
        _log = new ListBox { Dock = DockStyle.Fill, Font = new Font("맑은 고딕", 9f), BorderStyle = BorderStyle.None,
            IntegralHeight = false };
        logBox.Controls.Add(_log);
        host.Controls.Add(logBox, 0, 2);
        _content.Controls.Add(host);
        _next.Visible = false;
        _back.Visible = false;
        StartImport();
    }

    /// <summary>진행 중 '멈추기'(확인 → 취소 플래그).</summary>
    private void ConfirmCancel()
    {
        // Does nothing before an import has created _cts, or once cancellation was already
        // requested. After Yes, the button stays disabled with "stopping" text until Render resets
        // it on the result step. RenderDone shows a partial-import title when the result has
        // Canceled set.
        if (_cts == null || _cts.IsCancellationRequested)
            return;
        var answer = MessageBox.Show(this,
            "지금 멈추면 여기까지 들어간 자료만 남습니다.\n" +
            "나중에 같은 파일을 다시 가져오면 빠진 것만 이어서 들어옵니다(중복 없음).\n\n" +
            "멈출까요?", "가져오기 중지", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2);
        if (answer != DialogResult.Yes)
            return;
        _cts?.Cancel();
        _cancelButton.Enabled = false;
        _cancelButton.Text = "멈추는 중…";
    }

    private void StartImport()
    {
        // The package, options, database and token are copied into locals, so the background task
        // never reads page fields. Results reach fields only inside UI-thread callbacks.
        _cts = new CancellationTokenSource();
        var source = _package!;
        var options = _options;
        var db = _db;
        var token = _cts.Token;
        // Read on the UI thread before the task starts. totalUnits sums the counts of the selected
        // entities only, and an entity missing from the summary counts as zero.
        var summary = source.ReadSummary();
        // 진행률은 고른 자료 종류별 건수 합으로 잡는다.
        var totalUnits = options.Selected.Sum(e => summary.Counts.GetValueOrDefault(e, 0));
        int overallDone = 0;

        void Ui(Action action)
        {
            // Drops the action when the page has no handle or is disposed. The
            // InvalidOperationException catch covers the handle being destroyed between this check
            // and BeginInvoke.
            if (!IsHandleCreated || IsDisposed)
                return;
            try { BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }

        void Progress(LegacyProgress p)
        {
            Ui(() =>
            {
                // Info lines (section headers and notes) are not records, so they do not advance the
                // count; overallDone is only touched inside Ui callbacks, so it is changed on one
                // thread only.
                if (p.Kind != LegacyLogKind.Info)
                {
                    // Worked example: with 250 units and 50 non-info records, 50*100/250 gives 20.
                    // The long multiply avoids int overflow, Math.Max guards the division, and
                    // Math.Min keeps the bar at 100 if more records arrive than were counted.
                    overallDone++;
                    if (_bar != null && totalUnits > 0)
                        _bar.Value = Math.Min(100, (int)(overallDone * 100L / Math.Max(1, totalUnits)));
                }
                AppendLog(p.Line);
                if (_progText != null)
                    _progText.Text = totalUnits > 0 ? $"② 가져오는 중… {overallDone:N0} / {totalUnits:N0}" : "② 가져오는 중…";
            });
        }

        Task.Run(() =>
        {
            LegacyResult? result = null;
            string backupPath = "";
            try
            {
                // The backup comes first. If it fails, a failed result is built and
                // LegacyImportEngine.Run is never called.
                var (ok, path, backupWarn) = LegacyFixEngine.MakeBackup(db);
                if (!ok)
                {
                    result = new LegacyResult
                    {
                        Failed = true,
                        FailureReason = "자동 백업을 만들지 못해 가져오기를 시작하지 않았습니다 — " + backupWarn
                    };
                    result.Errors.Add(result.FailureReason);
                }
                else
                {
                    // Kept even if a later call throws, so the result step can still name the
                    // backup after a failure.
                    backupPath = path;
                    Ui(() => AppendLog("✔ 자동 백업 완료: " + Path.GetFileName(path)));
                    result = LegacyImportEngine.Run(db, source, options, Progress, token);
                    // 통계를 새로 그린다.
                    try { db.RefreshStatistics(); } catch (Exception) { /* 표시용 갱신 — 실패해도 가져오기 결과는 그대로 보인다 */ }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the backup or the import becomes a failed result. The final
                // callback below is therefore reached in every case.
                result = new LegacyResult { Failed = true, FailureReason = ex.Message };
                result.Errors.Add("중단되었습니다: " + ex.Message);
            }
            Ui(() =>
            {
                // Stores the result and backup path, fills the bar and switches to Done. Render
                // then also resets the button states.
                _result = result;
                _backupPath = backupPath;
                if (_bar != null) _bar.Value = 100;
                _step = Step.Done;
                Render();
            });
        });
    }

    private void AppendLog(string line)
    {
        if (_log == null)
            return;
        // BeginUpdate/EndUpdate avoids a redraw for each change. Only 600 entries are kept: adding
        // the 601st drops the first. TopIndex scrolls to the newest line.
        _log.BeginUpdate();
        _log.Items.Add(line);
        while (_log.Items.Count > 600)
            _log.Items.RemoveAt(0);
        _log.TopIndex = _log.Items.Count - 1;
        _log.EndUpdate();
    }

    // ===== 5단계: 결과 =====
    private void RenderDone()
    {
        var host = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        host.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var failed = _result?.Failed == true;
        var canceled = _result?.Canceled == true;
        // A failure takes precedence over cancellation, then comes success. The null-forgiving
        // read is sound because failed is true only when _result is non-null.
        var summaryTitle = failed ? "중단되었습니다: " + _result!.FailureReason
            : canceled ? "가져오기를 멈췄습니다 (일부만 들어감)" : "가져오기를 마쳤습니다 ✔";
        host.Controls.Add(new StandardIconLabel
        {
            Dock = DockStyle.Top, AutoSize = true, MaximumSize = new Size(900, 0),
            Font = new Font("맑은 고딕", 12f, FontStyle.Bold),
            ForeColor = failed ? UiTheme.DangerDark : canceled ? UiTheme.WarningDark : UiTheme.Success,
            Text = summaryTitle
        }, 0, 0);

        var box = new StandardIconGroupBox { Text = "결과 요약", Dock = DockStyle.Top,
            Font = UiHelpers.HeaderFont, Padding = new Padding(14, 8, 14, 12), AutoSize = true,
            Margin = new Padding(0, 8, 0, 0) };
        var summary = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, AutoSize = true };
        if (failed)
            summary.Controls.Add(new StandardIconLabel
            {
                Text = "이미 들어간 자료는 그대로 남아 있습니다. 원인을 해결한 뒤 같은 파일을 다시 가져오면 " +
                    "빠진 것만 이어서 들어옵니다(중복 없음).\n" +
                    "원인을 모르겠으면 이 화면을 사진으로 찍어 담당자에게 보내 주세요.",
                AutoSize = true, MaximumSize = new Size(880, 0), ForeColor = UiTheme.DangerDark,
                Margin = new Padding(0, 0, 0, 6),
                Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold)
            });
        // Shown only when a backup path was recorded, which happens only after a successful
        // backup.
        if (_backupPath.Length > 0)
            summary.Controls.Add(Line("· 가져오기 전 자동 백업 : " + Path.GetFileName(_backupPath) +
                " (환경설정 > 백업/복구에서 되돌릴 수 있습니다)", Muted));
        if (_result != null)
        {
            // Uses the same rule as the preview: the period is listed only when a transaction
            // entity was selected.
            if (_options.Selected.Any(LegacyEntityInfo.IsTransaction))
                summary.Controls.Add(Line("· 가져온 기간 : " + PeriodText(_options), Muted));
            foreach (var (entity, result) in _result.ByEntity)
            {
                var suspectText = result.Suspect > 0 ? $" · ⚠ 중복 의심 {result.Suspect:N0}" : "";
                summary.Controls.Add(new StandardIconLabel
                {
                    Text = $"· {LegacyEntityInfo.Label(entity)} — 새로 들어옴 {result.Added:N0} · 이미 있음(건너뜀) {result.Duplicate:N0} · 오류 {result.Error:N0}{suspectText}",
                    AutoSize = true, Font = BodyFont, ForeColor = result.Suspect > 0 ? UiTheme.WarningDark : Ink,
                    Margin = new Padding(0, 4, 0, 0)
                });
            }
            foreach (var note in _result.Notes)
            {
                var warn = note.StartsWith('⚠');
                summary.Controls.Add(new StandardIconLabel
                {
                    Text = note, AutoSize = true, MaximumSize = new Size(880, 0),
                    ForeColor = warn ? UiTheme.WarningDark : UiTheme.Success,
                    Font = new Font("맑은 고딕", 10f, warn ? FontStyle.Bold : FontStyle.Regular),
                    Margin = new Padding(0, 6, 0, 0)
                });
            }
            if (_result.ByEntity.Values.Any(x => x.Suspect > 0))
                summary.Controls.Add(new StandardIconLabel
                {
                    Text = "⚠ 중복 의심 = 바로장부에 직접 입력한 것과 같은 날짜·거래처·금액의 자료가 있어 건너뛴 건입니다.\n" +
                        "   아래 상세 목록을 확인하세요.",
                    AutoSize = true, ForeColor = UiTheme.WarningDark,
                    Margin = new Padding(0, 8, 0, 0),
                    Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold)
                });
            // The closing advice depends on _manualOverlap, which PrepareImport set whenever
            // manually entered records overlapped the file's period.
            summary.Controls.Add(new StandardIconLabel
            {
                Text = _manualOverlap
                    ? "앞으로는 바로장부에만 입력하세요. 담당자에게 새 이전 파일을 받으면 같은 방법으로 가져오면 됩니다."
                    : "담당자에게 새 이전 파일을 받아 다시 가져오면 늘어난 자료만 들어옵니다 " +
                      "(이미 들어간 것은 자동으로 건너뜁니다).",
                AutoSize = true, MaximumSize = new Size(880, 0), ForeColor = Muted,
                Margin = new Padding(0, 10, 0, 0)
            });
        }
        box.Controls.Add(summary);
        host.Controls.Add(box, 0, 1);

        var errBox = new StandardIconGroupBox { Text = "오류/건너뜀 상세", Dock = DockStyle.Fill,
            Font = UiHelpers.HeaderFont, Padding = new Padding(6) };
        var errList = new ListBox { Dock = DockStyle.Fill, Font = new Font("맑은 고딕", 9f), BorderStyle = BorderStyle.None,
            IntegralHeight = false };
        if (_result != null)
        {
            // Lists at most 500 errors. With none, a single "no errors" line is added. With no
            // result at all, the list stays empty.
            foreach (var e in _result.Errors.Take(500))
                errList.Items.Add(e);
            if (_result.Errors.Count == 0)
                errList.Items.Add("오류 없음");
        }
        errBox.Controls.Add(errList);
        host.Controls.Add(errBox, 0, 2);
        _content.Controls.Add(host);
    }

    // ===== 동기화 (기존 프로그램과 함께 쓰는 동안) =====

    /// <summary>동기화가 켜져 있고 데이터 파일 경로가 저장되어 있는지.</summary>
    private bool SyncConfigured =>
        _db.GetSetting(SyncEnabledKey, "") == "1" && _db.GetSetting(SyncPathKey, "").Length > 0;

    /// <summary>1단계 화면 위에 동기화 설정과 수동 재동기화 버튼을 함께 둘 묶음(동기화가 꺼져 있으면 null).</summary>
    private Control? BuildSyncPanel()
    {
        // Returns null unless sync is enabled with "1" and a path is stored. The panel is rebuilt
        // from the settings each time step 1 is drawn.
        if (!SyncConfigured)
            return null;
        var path = _db.GetSetting(SyncPathKey, "");
        var from = _db.GetSetting(SyncFromKey, "");
        var syncEntities = ParseSyncEntities().Select(LegacyEntityInfo.Label);
        var box = new StandardIconGroupBox
        {
            Text = "🔄 동기화 — 기존 프로그램과 같이 쓰는 동안",
            Dock = DockStyle.Top, Font = UiHelpers.HeaderFont,
            Padding = new Padding(12, 6, 12, 12), AutoSize = true, Margin = new Padding(0, 0, 0, 8),
            ForeColor = Accent
        };
        var inner = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, AutoSize = true };
        // Shows the file name, the entity labels joined by "+", and either the stored start date
        // or the whole period.
        inner.Controls.Add(new StandardIconLabel
        {
            Text = $"기존 프로그램 · {Path.GetFileName(path)} · {string.Join("+", syncEntities)} · {(from.Length > 0 ? from + " 부터" : "전체 기간")}",
            AutoSize = true, ForeColor = Ink, Margin = new Padding(0, 0, 0, 4)
        });
        inner.Controls.Add(new StandardIconLabel
        {
            Text = "동기화를 쓰는 동안 실제 거래 입력은 기존 프로그램에만 하세요. " +
                "버튼을 누르면 새로 늘어난 자료만 들어옵니다.\n" +
                "원장에서 🔄 표시가 붙은 거래가 동기화로 들어온 것입니다.",
            AutoSize = true, ForeColor = Muted, Margin = new Padding(0, 0, 0, 6)
        });
        var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        var syncButton = UiHelpers.PrimaryButton("🔄 지금 동기화");
        syncButton.Click += (_, _) => RunSyncNow();
        var off = UiHelpers.SoftButton("동기화 중지 및 단독 사용 전환");
        off.Margin = new Padding(10, 0, 0, 0);
        off.Click += (_, _) =>
        {
            if (MessageBox.Show(this,
                    "동기화를 끄면 이제부터 바로장부에만 입력하는 것으로 봅니다.\n" +
                    "· 원장의 🔄 표시가 사라집니다 (자료는 그대로 남습니다)\n" +
                    "· 끄기 전에 [지금 동기화]로 마지막 자료를 한 번 더 가져오는 것을 권장합니다\n\n" +
                    "끌까요?", "동기화 중지", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // Writing "0" makes SyncConfigured false, so the Render below draws step 1 without
                // this panel. The change is also written to the activity log.
                _db.SaveSetting(SyncEnabledKey, "0");
                _db.LogActivity("가져오기", "동기화 끄기", "기존 프로그램 동기화 끔 — 이제부터 바로장부 단독으로 입력", "", 0, null);
                Render();
            }
        };
        actions.Controls.Add(syncButton);
        actions.Controls.Add(off);
        inner.Controls.Add(actions);
        box.Controls.Add(inner);
        return box;
    }

    /// <summary>
    /// Sync settings: enabled must equal "1"; path names the data file; type chooses which source
    /// class reads it; entities holds semicolon-separated LegacyEntity names; from holds a
    /// yyyy-MM-dd start date or is empty.
    /// </summary>
    private const string SyncEnabledKey = "legacy.sync.enabled";
    private const string SyncPathKey = "legacy.sync.path";
    private const string SyncTypeKey = "legacy.sync.type";
    private const string SyncEntitiesKey = "legacy.sync.entities";
    private const string SyncFromKey = "legacy.sync.from";

    /// <summary>저장된 동기화 자료 목록(세미콜론 구분 enum 이름)을 자료 묶음 목록으로 풀어낸다.</summary>
    private List<LegacyEntity> ParseSyncEntities()
    {
        // Entries are trimmed and empty ones dropped. Names that do not parse as LegacyEntity are
        // skipped without a message, so "A; ;B;zz" yields only those of A, B and zz that parse.
        return _db.GetSetting(SyncEntitiesKey, "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => Enum.TryParse<LegacyEntity>(s, out var entity) ? (LegacyEntity?)entity : null)
            .Where(entity => entity.HasValue)
            .Select(entity => entity!.Value)
            .ToList();
    }

    /// <summary>저장된 파일에서 이어서 가져오기(사용자가 바로 누른다 — 실제 장부에 즉시 들어간다).</summary>
    private void RunSyncNow()
    {
        // Imports straight into the database with LegacyImportEngine.Run, with no progress
        // callback and no cancellation. This method has no preview or backup step of its own. It
        // stops early when the stored file is missing or no entities are stored.
        var path = _db.GetSetting(SyncPathKey, "");
        var type = _db.GetSetting(SyncTypeKey, "");
        if (path.Length == 0 || !File.Exists(path))
        {
            MessageBox.Show(this, "저장된 데이터 파일을 찾을 수 없습니다:\n" + path +
                "\n\n담당자에게 새 이전 파일을 받아 위에서 가져와 주세요.", "동기화");
            return;
        }
        var syncEntities = ParseSyncEntities();
        if (syncEntities.Count == 0)
        {
            MessageBox.Show(this, "동기화 설정이 비어 있습니다. 담당자에게 새 이전 파일을 받아 가져와 주세요.", "동기화");
            return;
        }
        var options = new LegacyImportOptions();
        foreach (var e in syncEntities)
            options.Selected.Add(e);
        var from = _db.GetSetting(SyncFromKey, "");
        // An empty or malformed start date leaves From null, so the import is not limited at the
        // start.
        options.From = DateTime.TryParseExact(from, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var fromDate) ? fromDate.Date : null;

        var tempCopy = "";
        ILegacySource? source = null;
        LegacyResult? result = null;
        Exception? error = null;
        RunWithWait("동기화 중입니다…\n기존 프로그램에서 새로 입력된 자료만 가져옵니다.", () =>
        {
            var work = path;
            // For every type other than the one that selects EolmaeyoBakSource, the file is copied
            // to a uniquely named temporary .mdb and read from there. tempCopy is set before
            // File.Copy, so even a failed copy leads to a delete attempt below.
            if (type != "iquest")
            {
                // .mdb는 기존 프로그램이 켜진 채 쓰고 있을 수 있으니 임시 사본으로 읽는다.
                tempCopy = Path.Combine(Path.GetTempPath(), $"bjb_sync_{Guid.NewGuid():N}.mdb");
                File.Copy(path, tempCopy, true);
                work = tempCopy;
            }
            source = type == "iquest"
                ? new EolmaeyoBakSource(work)
                : new NarasarangMdbSource(work);
            result = LegacyImportEngine.Run(_db, source, options, null, CancellationToken.None);
        }, ex => error = ex);
        (source as IDisposable)?.Dispose();
        // Runs after the wait dialog has closed and the source was disposed. The temporary copy is
        // removed whether or not the sync succeeded.
        if (tempCopy.Length > 0)
            try { File.Delete(tempCopy); } catch { /* 임시 파일 정리 — 실패해도 동기화 결과는 그대로다 */ }
        if (error != null || result == null || result.Failed)
        {
            // The message uses the exception text first, then the result's FailureReason, and an
            // empty string if neither exists.
            MessageBox.Show(this, "동기화하지 못했습니다.\n" + (error?.Message ?? result?.FailureReason ?? "")
                    + "\n\n이미 들어간 자료는 그대로입니다. 기존 프로그램을 잠시 닫고 다시 시도해 보세요.",
                "동기화");
            return;
        }
        // Only entities with new records are listed. Suspected duplicates are reported as one
        // total, and only ⚠ notes are added; other notes are left out of the message.
        var added = result.ByEntity
            .Where(kv => kv.Value.Added > 0)
            .Select(kv => $"{LegacyEntityInfo.Label(kv.Key)} {kv.Value.Added:N0}건")
            .ToList();
        var suspectTotal = result.ByEntity.Values.Sum(x => x.Suspect);
        var message = added.Count > 0 ? "신규 자료: " + string.Join(" · ", added) : "새로 들어온 자료가 없습니다 (이미 최신입니다).";
        if (suspectTotal > 0)
            message += $"\n\n⚠ 중복 의심 {suspectTotal:N0}건은 건너뛰었습니다 — 바로장부에 직접 입력한 같은 거래가 있어서입니다.";
        foreach (var note in result.Notes.Where(n => n.StartsWith('⚠')))
            message += "\n\n" + note;
        message += "\n\n원장에서 🔄 표시가 동기화로 들어온 거래입니다.";
        MessageBox.Show(this, message, "동기화 완료");
    }

    // ===== 단계 전환 =====

    private void OnNext()
    {
        // Each case validates before moving on. A failed check returns without Render, so the
        // current screen stays as drawn. From Done, ResetWizard goes back to step 1, which the
        // Render below draws.
        switch (_step)
        {
            case Step.File:
                if (_package == null)
                {
                    MessageBox.Show(this, "먼저 [📂 이전 자료 선택]로 담당자에게 받은 파일을 골라 주세요.", PageTitle);
                    return;
                }
                if (_sections.Count == 0)
                {
                    MessageBox.Show(this, "이 파일에는 가져올 자료가 없습니다. 담당자에게 문의해 주세요.", PageTitle);
                    return;
                }
                _step = Step.Sections;
                break;
            case Step.Sections:
                if (!PrepareImport())
                    return;
                _step = Step.Preview;
                break;
            case Step.Preview:
                if (_rehearsalError.Length > 0)
                    return;
                _step = Step.Progress;
                break;
            case Step.Done:
                ResetWizard();
                break;
        }
        Render();
    }

    private void OnBack()
    {
        // Leaving Sections saves the checkbox states first. Leaving Preview keeps the old options
        // and rehearsal, and PrepareImport rebuilds both when moving forward again.
        switch (_step)
        {
            case Step.Sections:
                CollectSections();
                _step = Step.File;
                break;
            case Step.Preview:
                _step = Step.Sections;
                break;
        }
        Render();
    }

    /// <summary>작업이 진행되는 동안 막아 두는 대화창(멈추지 않는다 — 큰 파일은 시간이 걸린다).</summary>
    private void RunWithWait(string message, Action work, Action<Exception> onError)
    {
        // The dialog has no close button. Work starts on the thread pool once the dialog is shown.
        // ShowDialog blocks until the continuation closes the dialog, so callers can read
        // variables set by work as soon as this returns. onError runs on the continuation's
        // thread, not the UI thread, so callers only store the exception there.
        using var wait = new FitDialogForm
        {
            FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            ControlBox = false, ShowInTaskbar = false, ClientSize = new Size(440, 120),
            BackColor = Color.White, Font = UiHelpers.BaseFont, Text = PageTitle
        };
        var msg = new StandardIconLabel { Dock = DockStyle.Top, Height = 70, Text = message,
            ForeColor = Ink, Padding = new Padding(16, 14, 16, 0) };
        var bar = new ProgressBar { Dock = DockStyle.Top, Height = 20, Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 30, Margin = new Padding(16) };
        var barHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 0, 16, 12) };
        barHost.Controls.Add(bar);
        wait.Controls.Add(barHost);
        wait.Controls.Add(msg);
        wait.Shown += (_, _) => Task.Run(work).ContinueWith(t =>
        {
            if (t.Exception != null)
                onError(t.Exception.InnerException ?? t.Exception);
            if (wait.IsHandleCreated)
                wait.BeginInvoke(new Action(wait.Close));
        });
        wait.ShowDialog(this);
    }

    /// <summary>파일 핸들 정리(새 파일을 열기 전·처음으로 돌아갈 때·종료 시).</summary>
    private void DisposePackage()
    {
        // Also clears the company info and the sections. Afterwards step 1 shows no file, and
        // [Next] is refused.
        _package?.Dispose();
        _package = null;
        _companyInfo = null;
        _sections = new List<MoveSection>();
    }

    /// <summary>처음부터 다시(완료 화면의 '닫기').</summary>
    private void ResetWizard()
    {
        // Returns every piece of wizard state to its starting value, including a fresh options
        // object, so the next run cannot inherit a trimmed To or old results. _cts is not reset
        // here; the next StartImport replaces it.
        _step = Step.File;
        DisposePackage();
        _chosen.Clear();
        _result = null;
        _rehearsal = null;
        _rehearsalError = "";
        _backupPath = "";
        _options = new LegacyImportOptions();
        _manualOverlap = false;
    }

    protected override void Dispose(bool disposing)
    {
        // Only on a managed dispose is the package file closed. Everything else is left to the
        // base class.
        if (disposing)
            DisposePackage();
        base.Dispose(disposing);
    }

    // ===== 그림 헬퍼 =====

    private static Label Note(string text, Font? font = null, Color? color = null) => new StandardIconLabel
    {
        Text = text, Dock = DockStyle.Top, AutoSize = true, MaximumSize = new Size(880, 0),
        ForeColor = color ?? UiTheme.TextSecondary, Font = font ?? new Font("맑은 고딕", 9.5f),
        Margin = new Padding(2, 4, 0, 2)
    };

    /// <summary>
    /// A summary row in the body font and a given colour. Note, above, defaults to the secondary
    /// text colour and a 9.5pt font. Both wrap text at 880 pixels.
    /// </summary>
    private static Label Line(string text, Color color) => new StandardIconLabel
    {
        Text = text, AutoSize = true, MaximumSize = new Size(880, 0),
        Font = BodyFont, ForeColor = color, Margin = new Padding(0, 4, 0, 0)
    };

    /// <summary>
    /// Static, so these colours and fonts are created once and shared by every page instance.
    /// </summary>
    private static readonly Color Ink = UiTheme.TextStrong;
    private static readonly Color Muted = UiTheme.TextMuted;
    private static readonly Color Accent = Color.FromArgb(30, 64, 175);
    private static readonly Font BodyFont = new Font("맑은 고딕", 10.5f);
    private static readonly Font BigFont = new Font("맑은 고딕", 11f, FontStyle.Bold);


    /// <summary>결과 화면 테스트용 — 진행 화면 없이 주어진 결과로 완료 단계를 그린다.</summary>
    internal void ShowResultForTest(LegacyResult result)
    {
        // Jumps straight to Done with the given result. _backupPath and _options keep whatever
        // values they already hold.
        _result = result;
        _step = Step.Done;
        Render();
    }

    /// <summary>테스트용 — 파일 고르기 대화창 없이 이전 파일을 연다(오류 안내 없이 성공 여부만 돌려준다).</summary>
    internal bool LoadPackageForTest(string path)
    {
        // Opens the file without dialogs or message boxes and redraws step 1. The return value
        // tells whether the package opened.
        var ok = LoadPackage(path, showErrors: false);
        _step = Step.File;
        Render();
        return ok;
    }

    /// <summary>테스트용 — 2단계(묶음 고르기) 화면을 그린다.</summary>
    internal void ShowSectionsForTest()
    {
        _step = Step.Sections;
        Render();
    }

    /// <summary>테스트용 — 2단계 체크박스.</summary>
    internal IReadOnlyDictionary<MoveSection, CheckBox> SectionChecksForTest => _sectionChecks;

    /// <summary>테스트용 — 진행 화면을 열어 [가져오기 시작]을 누른 것과 같이 가져오기를 시작한다(백그라운드에서 돈다).</summary>
    internal void StartImportForTest()
    {
        // Rendering the progress step starts the background import, so this returns before the
        // import finishes.
        _step = Step.Progress;
        Render();
    }

    /// <summary>테스트용 — 완료 단계가 그려졌는지.</summary>
    internal bool IsDoneForTest => _step == Step.Done;

    /// <summary>테스트용 — 가져오기 결과.</summary>
    internal LegacyResult? ResultForTest => _result;

    /// <summary>테스트용 — 고른 자료 묶음으로 미리보기를 만들고 3단계를 그린다.</summary>
    internal LegacyResult PreviewForTest(IEnumerable<MoveSection> sections)
    {
        // Skips PrepareImport's overlap and cutoff checks and rehearses the given sections
        // directly. Clearing _sectionChecks stops a later CollectSections from overwriting
        // _chosen.
        _chosen.Clear();
        _chosen.UnionWith(sections);
        _sectionChecks.Clear();
        _options = MoveImport.BuildOptions(_package!, _chosen);
        _rehearsal = MoveImport.Rehearse(_db, _package!, _options, CancellationToken.None);
        _rehearsalError = _rehearsal.Failed ? _rehearsal.FailureReason : "";
        _step = Step.Preview;
        Render();
        return _rehearsal;
    }

    /// <summary>
    /// Declared in wizard order. File is the default value, used both when the page is built and
    /// after ResetWizard.
    /// </summary>
    private enum Step { File, Sections, Preview, Progress, Done }
}
