/*
 * Builds an operator-only modal dialog that turns one legacy data source into a single move
 * package file. The user picks a source kind, and for spreadsheets also the entity it holds, then
 * picks a file. PickSource opens it through MoveExportCli.OpenSource, reads its counts and
 * optional company info, and keeps the open source in _source. ExportNow turns the checkboxes into
 * MoveExportOptions and hands them with that source to MovePackage.Export. Both slow steps run on
 * a background task behind a wait form via RunBusy. The dialog owns the open source and disposes
 * it when the choice changes, when opening fails and when the form is disposed.
 */
namespace JalvaTec;

/// <summary>
/// 이전 파일 만들기 (운영자 전용) — 예전 프로그램 원본(판매틀/얼마에요/아이탑시드/엑셀)을 읽어
/// 고객이 그대로 가져갈 수 있는 이전 파일(.bjbmove) 하나로 만든다.
/// </summary>
internal sealed class MoveExportDialog : FitDialogForm
{
    /// <summary>
    /// Used only for the operator check and for logging a successful export.
    /// </summary>
    private readonly AppDb _db;

    // ① 원본 — 무엇을 어디서
    private readonly RadioButton _mdb;
    private readonly RadioButton _iquest;
    private readonly RadioButton _itopseed;
    private readonly RadioButton _excel;
    private readonly ComboBox _excelEntity;
    private readonly Label _picked;
    private readonly Label _summary;

    // ② 옵션
    private readonly CheckBox _useCutoff;
    private readonly DateTimePicker _cutoff;
    private readonly CheckBox _activeOnly;
    private readonly CheckBox _reference;
    private readonly CheckBox _company;
    private readonly TextBox _corners;

    private readonly Button _exportButton;

    /// <summary>
    /// Set together with _source in PickSource and cleared with it in ResetSource.
    /// </summary>
    private string _path = "";
    /// <summary>
    /// Non-null only after a file was opened and summarized without error; export is possible only
    /// while it is set.
    /// </summary>
    private ILegacySource? _source;

    /// <summary>
    /// Which radio button is checked; Selected derives it and PickSource maps it to a kind key and
    /// a file filter.
    /// </summary>
    private enum SourceType { Mdb, Iquest, Excel, ITopSeed }

    /// <summary>엑셀로 읽을 수 있는 판 — 메뉴에 보이는 말 → 판 식별자.</summary>
    private static readonly (string Label, LegacyEntity Entity)[] ExcelEntities =
    {
        ("매출처", LegacyEntity.Store),
        ("매입처", LegacyEntity.Supplier),
        ("품목", LegacyEntity.Product),
        ("매출내역", LegacyEntity.Sale),
        ("매입내역", LegacyEntity.Purchase),
        ("세금계산서", LegacyEntity.TaxInvoice),
        ("수금", LegacyEntity.Collection),
        ("지급", LegacyEntity.Payment),
    };

    // ---- 운영자 게이트 ----

    /// <summary>운영자 PC에서만 연다.</summary>
    internal static bool CanOpen(AppDb db) => OperatorClient.Hint(db);

    internal static void Open(IWin32Window owner, AppDb db)
    {
        // Shows a message instead of throwing, so menu callers need no check of their own.
        if (!CanOpen(db)) { MessageBox.Show(owner, "운영자 PC에서만 쓸 수 있습니다.", "이전 파일 만들기"); return; }
        using var dialog = new MoveExportDialog(db);
        dialog.ShowDialog(owner);
    }

    internal MoveExportDialog(AppDb db)
    {
        // Repeats the gate so that constructing the dialog directly, bypassing Open, also fails on
        // a non-operator PC.
        if (!CanOpen(db)) throw new InvalidOperationException("운영자 PC에서만 쓸 수 있습니다.");
        _db = db;

        _mdb = new RadioButton { Text = "판매틀 GOLD (.mdb)", AutoSize = true, Checked = true, Margin = new Padding(0, 4, 18, 10) };
        _iquest = new RadioButton { Text = "얼마에요 2E (.iquest / .bak)", AutoSize = true, Margin = new Padding(0, 4, 18, 10) };
        _itopseed = new RadioButton { Text = "아이탑시드 (.mdb)", AutoSize = true, Margin = new Padding(0, 4, 18, 10) };
        _excel = new RadioButton { Text = "엑셀 / CSV", AutoSize = true, Margin = new Padding(0, 4, 8, 10) };
        _excelEntity = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140, Enabled = false };
        // The combo items are added in array order, so SelectedIndex can index ExcelEntities
        // directly in PickSource.
        foreach (var (label, _) in ExcelEntities) _excelEntity.Items.Add(label);
        _excelEntity.SelectedIndex = 0;
        _picked = new StandardIconLabel { AutoSize = true, ForeColor = UiTheme.TextMuted, Padding = new Padding(8, 9, 0, 0), Text = "선택된 파일 없음" };
        _summary = new StandardIconLabel { AutoSize = true, MaximumSize = new Size(760, 0), ForeColor = UiTheme.TextSecondary, Text = "원본 파일을 선택하면 건수가 나옵니다." };

        _useCutoff = new CheckBox { Text = "기준일", AutoSize = true, Margin = new Padding(0, 6, 6, 0) };
        _cutoff = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 120, Enabled = false };
        _activeOnly = new CheckBox { Text = "거래 있는 거래처·품목만 담기 (기준일 이후 거래 기준, 기준일이 없으면 한 번이라도 거래된 것)", AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
        _reference = new CheckBox { Text = "품목을 참고용으로 (N- 코드·사용 안 함 — 지난 거래 보기 전용)", AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
        _company = new CheckBox { Text = "우리 가게 사업자 정보 담기 (고객 쪽은 비어 있는 칸만 채움)", AutoSize = true, Checked = true, Margin = new Padding(0, 6, 0, 0) };
        _corners = new TextBox { Width = 420, PlaceholderText = "코너 거래처 원본 코드·이름 (쉼표로) — 예: 0123,샘플상회" };

        _exportButton = UiHelpers.PrimaryButton("💾 이전 자료 생성…");

        Text = "📦 이전 파일 만들기 (운영자 전용)";
        Font = UiHelpers.BaseFont;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        Size = new Size(860, 700);
        MinimumSize = new Size(720, 560);
        BackColor = Color.White;
        ModalWindowGuard.Attach(this);

        // 단추 줄은 제일 밑에서 항상 보여야 하니 Bottom, 본문은 Fill 로 채운다.
        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, AutoScroll = true,
            Padding = new Padding(16, 12, 16, 8),
        };
        content.Controls.Add(new StandardIconLabel
        {
            AutoSize = true, MaximumSize = new Size(780, 0), ForeColor = UiTheme.TextSecondary,
            Margin = new Padding(0, 0, 0, 8),
            Text = "고객의 예전 프로그램 자료를 '바로장부 이전 파일(.bjbmove)' 하나로 만듭니다. " +
                   "고객은 [8.시스템 > 이전 자료 가져오기]에서 이 파일만 선택하면 됩니다.\n" +
                   "파일에 고객 장부 자료가 담깁니다 — 고객에게 전달한 뒤 이 PC의 사본은 삭제하세요. " +
                   "고객 화면에는 원본 프로그램 이름이 나오지 않습니다.",
        });

        var sourceGroup = Group("① 원본");
        var radios = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        radios.Controls.AddRange(new Control[] { _mdb, _iquest, _itopseed, _excel, _excelEntity });
        // Switching radios fires CheckedChanged on both the old and the new button; acting only on
        // the newly checked one resets the source once, and enables the entity combo only for the
        // spreadsheet choice.
        foreach (var radio in new[] { _mdb, _iquest, _itopseed, _excel })
            radio.CheckedChanged += (_, _) => { if (radio.Checked) { _excelEntity.Enabled = _excel.Checked; ResetSource(); } };
        // A spreadsheet source is opened for one entity, so changing the entity drops the file
        // already read.
        _excelEntity.SelectedIndexChanged += (_, _) => ResetSource();
        var pickRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
        var pick = UiHelpers.OutlineButton("📂 원본 파일 선택");
        pick.Click += (_, _) => PickSource();
        pickRow.Controls.Add(pick);
        pickRow.Controls.Add(_picked);
        sourceGroup.panel.Controls.Add(radios);
        sourceGroup.panel.Controls.Add(pickRow);
        content.Controls.Add(sourceGroup.box);

        var summaryGroup = Group("② 읽은 내용");
        summaryGroup.panel.Controls.Add(_summary);
        content.Controls.Add(summaryGroup.box);

        var optionsGroup = Group("③ 옵션 (고객 쪽 가져오기가 그대로 따릅니다)");
        var cutoffRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        _useCutoff.CheckedChanged += (_, _) => _cutoff.Enabled = _useCutoff.Checked;
        cutoffRow.Controls.Add(_useCutoff);
        cutoffRow.Controls.Add(_cutoff);
        cutoffRow.Controls.Add(new StandardIconLabel { AutoSize = true, ForeColor = UiTheme.TextMuted, Padding = new Padding(8, 6, 0, 0), Text = "이날부터는 전표로, 이전은 거래처별 이월 잔액 한 줄로 (끄면 전체 기간)" });
        optionsGroup.panel.Controls.Add(cutoffRow);
        optionsGroup.panel.Controls.Add(_activeOnly);
        optionsGroup.panel.Controls.Add(_reference);
        optionsGroup.panel.Controls.Add(_company);
        var cornerRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 6, 0, 0) };
        cornerRow.Controls.Add(new StandardIconLabel { AutoSize = true, Padding = new Padding(0, 6, 6, 0), Text = "코너 거래처:" });
        cornerRow.Controls.Add(_corners);
        optionsGroup.panel.Controls.Add(cornerRow);
        content.Controls.Add(optionsGroup.box);

        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true, Padding = new Padding(12, 6, 12, 10),
        };
        var close = UiHelpers.SoftButton("닫기");
        close.Click += (_, _) => Close();
        _exportButton.Click += (_, _) => ExportNow();
        // Stays disabled until PickSource has read a source with at least one record.
        _exportButton.Enabled = false;
        footer.Controls.Add(close);
        footer.Controls.Add(_exportButton);

        // Adding content before footer matters: docking is laid out starting from the last-added
        // control, so the footer takes the bottom strip first and the Fill panel gets what
        // remains.
        Controls.Add(content);
        Controls.Add(footer);
        CancelButton = close;
        DialogFit.Apply(this);
    }

    // ---- 본문 도우미 ----

    /// <summary>테두리 있는 묶음 상자와 그 안의 세로 패널.</summary>
    private static (GroupBox box, FlowLayoutPanel panel) Group(string title)
    {
        // AutoSize plus Dock Top lets each group grow with its panel and stack in the
        // TableLayoutPanel.
        var box = new StandardIconGroupBox
        {
            Text = title, Dock = DockStyle.Top, Font = UiHelpers.HeaderFont,
            Padding = new Padding(12, 6, 12, 10), AutoSize = true,
            Margin = new Padding(0, 6, 0, 0),
        };
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, AutoSize = true, Font = UiHelpers.BaseFont,
        };
        box.Controls.Add(panel);
        return (box, panel);
    }

    /// <summary>
    /// Falls back to Mdb when no radio is checked; the order of tests does not matter because only
    /// one radio in the group can be checked.
    /// </summary>
    private SourceType Selected => _iquest.Checked ? SourceType.Iquest
        : _excel.Checked ? SourceType.Excel
        : _itopseed.Checked ? SourceType.ITopSeed
        : SourceType.Mdb;

    /// <summary>
    /// Disposes the previous source only if it implements IDisposable, then returns every
    /// source-dependent control to its empty state.
    /// </summary>
    private void ResetSource()
    {
        (_source as IDisposable)?.Dispose();
        _source = null;
        _path = "";
        _picked.Text = "선택된 파일 없음";
        _summary.Text = "원본 파일을 선택하면 건수가 나옵니다.";
        _exportButton.Enabled = false;
    }

    // ---- 원본 고르기·읽기 ----

    private void PickSource()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "원본 파일 선택",
            Filter = Selected switch
            {
                SourceType.Iquest => "얼마에요 데이터|*.iquest;*.bak;*.mdf|모든 파일|*.*",
                SourceType.Excel => "엑셀/CSV|*.xlsx;*.xls;*.csv|모든 파일|*.*",
                SourceType.ITopSeed => "아이탑시드 데이터 (Data 폴더 default.mdb)|*.mdb|모든 파일|*.*",
                _ => "판매틀 데이터|*.mdb|모든 파일|*.*",
            },
        };
        // Cancelling the file dialog keeps the current source; it is reset only once a new file is
        // chosen.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        ResetSource();

        var path = dialog.FileName;
        var type = Selected;
        // Math.Max turns an index of -1 (nothing selected) into 0, so the lookup never goes out of
        // range; the entity is passed even for non-spreadsheet kinds.
        var entity = ExcelEntities[Math.Max(0, _excelEntity.SelectedIndex)].Entity;

        ILegacySource? opened = null;
        LegacySummary? summary = null;
        LegacyCompanyInfo? company = null;
        Exception? error = null;
        // 원본 읽기는 오래 걸릴 수 있어 기다림 창을 띄운 채 밖에서 돌린다.
        RunBusy($"원본을 여는 중입니다… (얼마에요는 1~2분 걸릴 수 있습니다)", () =>
        {
            var kind = type switch { SourceType.Iquest => "iquest", SourceType.Excel => "excel", SourceType.ITopSeed => "itopseed", _ => "mdb" };
            opened = MoveExportCli.OpenSource(kind, path, entity);
            summary = opened.ReadSummary();
            // A failure reading company info is swallowed so the counts can still be shown; the
            // company line is then left out.
            try { company = (opened as ILegacyCompanySource)?.ReadCompanyInfo(); } catch (Exception) { company = null; }
        }, ex => error = ex);
        // If ReadSummary threw after the source opened, opened is non-null and is disposed here,
        // so a failed read leaves nothing open.
        if (error is not null || opened is null || summary is null)
        {
            (opened as IDisposable)?.Dispose();
            MessageBox.Show(this, $"원본을 읽지 못했습니다.\n{error?.Message}", Text);
            return;
        }

        _source = opened;
        _path = path;
        _picked.Text = Path.GetFileName(path);
        _summary.Text = SummaryText(opened, summary, company);
        if (summary.MinDate is { } minDate && summary.MaxDate is { } maxDate)
        {
            // 기준일 기본값 = 자료 마지막 해의 전해 1월 1일 — 자료가 한 해 안이면 자료의 처음.
            _cutoff.MinDate = DateTimePicker.MinimumDateTime;
            _cutoff.Value = maxDate.Year > minDate.Year ? new DateTime(maxDate.Year - 1, 1, 1) : minDate;
        }
        // 거래 필터·사업자 정보는 원본이 지원할 때만 선택 가능.
        _activeOnly.Enabled = opened.SupportsActivityFilter;
        _company.Enabled = opened is ILegacyCompanySource;
        // A file whose counts all are zero leaves export disabled.
        _exportButton.Enabled = summary.Counts.Values.Sum() > 0;
    }

    /// <summary>읽은 건수·거래 기간·사업자 정보를 몇 줄로.</summary>
    internal static string SummaryText(ILegacySource source, LegacySummary summary, LegacyCompanyInfo? company)
    {
        // Zero counts are dropped and the rest are formatted with group separators, for example
        // 1234 becomes "1,234".
        var counts = summary.Counts.Where(kv => kv.Value > 0)
            .Select(kv => $"{LegacyEntityInfo.Label(kv.Key)} {kv.Value:N0}").ToList();
        var text = source.DisplayName + "\n" + (counts.Count > 0 ? string.Join(" · ", counts) : "읽을 자료 없음");
        if (summary.MinDate is { } minDate && summary.MaxDate is { } maxDate)
            text += $"\n거래 기간 {minDate:yyyy-MM-dd} ~ {maxDate:yyyy-MM-dd}";
        // The company line is added only when the name is not blank.
        if (company is not null && company.Name.Trim().Length > 0)
            text += $"\n사업자 정보: {company.Name} {company.BusinessNumber}";
        return text;
    }

    // ---- 만들기 ----

    private MoveExportOptions CollectOptions()
    {
        var options = new MoveExportOptions
        {
            Cutoff = _useCutoff.Checked ? _cutoff.Value.Date : null,
            ActiveMastersOnly = _activeOnly.Enabled && _activeOnly.Checked,
            ProductsAsReference = _reference.Checked,
            IncludeCompany = _company.Enabled && _company.Checked,
        };
        // Empty pieces are dropped and spaces trimmed, so "A01, B02,," gives two entries; an empty
        // box adds none.
        options.CornerPartners.AddRange(_corners.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        return options;
    }

    private void ExportNow()
    {
        // Guards the case where the button is clicked with no source, even though it is normally
        // disabled then.
        if (_source is null) return;
        using var dialog = new SaveFileDialog
        {
            Title = "이전 파일 저장",
            Filter = $"바로장부 이전 파일 (*{MovePackage.Extension})|*{MovePackage.Extension}",
            FileName = $"이전자료_{DateTime.Today:yyyyMMdd}{MovePackage.Extension}",
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        // Everything the background work needs is captured here on the UI thread, so the task
        // reads no controls or fields while it runs.
        var source = _source;
        var options = CollectOptions();
        var outPath = dialog.FileName;
        MoveManifest? manifest = null;
        Exception? error = null;
        RunBusy("이전 파일을 만드는 중입니다…", () =>
        {
            manifest = MovePackage.Export(source, outPath, options);
        }, ex => error = ex);

        // A null manifest without an exception is also treated as failure.
        if (error is not null || manifest is null)
        {
            MessageBox.Show(this, $"이전 파일을 만들지 못했습니다.\n{error?.Message}", Text);
            return;
        }
        // Logs only after a successful export, recording the file name but not the folder.
        _db.LogActivity("가져오기", "이전 파일 만들기", $"이전 파일 만듦: {Path.GetFileName(outPath)}");
        MessageBox.Show(this,
            $"이전 파일을 만들었습니다.\n{outPath}\n\n" +
            string.Join("\n", LegacyImportPage.SummaryLines(manifest, null)) +
            "\n\n고객에게 이 파일 하나만 전달하세요. 전달한 뒤 이 PC의 사본은 삭제하세요.",
            Text);
    }

    // ---- 기다림 창 ----

    /// <summary>일을 밖에서 돌리고, 끝날 때까지 기다림 창(LegacyFixDialog.BusyWaitForm)을 띄워 둔다.</summary>
    private void RunBusy(string message, Action work, Action<Exception> onError)
    {
        // The wait form is disposed when RunBusy returns, which is after ShowDialog has ended.
        using var wait = new LegacyFixDialog.BusyWaitForm(Text, message);
        // Work starts from Shown, so the modal loop is already running and can receive the
        // BeginInvoke. ContinueWith runs on a pool thread; Task wraps failures in
        // AggregateException, so the inner exception is passed on. onError therefore runs off the
        // UI thread, and callers only store it in a local that they read after RunBusy returns.
        wait.Shown += (_, _) => Task.Run(work).ContinueWith(t =>
        {
            if (t.Exception is not null) onError(t.Exception.InnerException ?? t.Exception);
            // 창의 스레드에서 닫는다.
            if (wait.IsHandleCreated) wait.BeginInvoke(() => { wait.Busy = false; wait.Close(); });
        });
        // Busy is set before the form shows and switched off on the form's thread just before it
        // closes.
        wait.Busy = true;
        wait.ShowDialog(this);
    }

    protected override void Dispose(bool disposing)
    {
        // Releases the open source only on explicit disposal, not from a finalizer path.
        if (disposing)
        {
            (_source as IDisposable)?.Dispose();
            _source = null;
        }
        base.Dispose(disposing);
    }
}
