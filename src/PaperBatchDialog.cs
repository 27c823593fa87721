/*
 * A dialog plans one tax invoice per month for a fixed buyer with the same item and amount, then
 * either issues them all on paper or saves them as electronic drafts. IssueModes supplies the
 * per-company issue mode and paper-obligation rules the dialog consults. Rule() turns the form
 * fields into a RecurringTaxRule, PaperBatch.Plan expands it into per-month rows, and Preview
 * shows them in the grid. IssueAll replans, runs the paper-obligation and buyer-duplicate
 * confirmations, then hands the rows to PaperBatch.Issue. IssueModes keeps every value in settings
 * keyed by a prefix plus the normalized company key, and stores obligation evidence as a JSON list
 * of dated entries.
 */
using System.Text.Json;

namespace JalvaTec;

/// <summary>여러 달 일괄 발급 — 고정 거래처(학교 급식·월세 임차)에 같은 품목·금액으로 여러 달을
/// 종이 세금계산서로 발급한다. 전자 건은 임시보관함에 저장한다.</summary>
internal sealed class PaperBatchDialog : FitDialogForm
{
    private readonly AppDb _db;
    private readonly List<IssuerProfile> _issuers;
    private readonly ComboBox _corp;
    private readonly TextBox _buyer, _bizNo;
    private readonly DateTimePicker _start;
    private readonly NumericUpDown _months;
    private readonly NumericUpDown _day;
    private readonly TextBox _item;
    private readonly NumericUpDown _supply;
    private readonly ComboBox _kind;
    private readonly DataGridView _grid;
    private readonly Label _note;
    private readonly Button _paperAll;
    private readonly Button _saveAll;
    private readonly FlowLayoutPanel _after;
    /// <summary>
    /// Latest plan from PaperBatch.Plan. Rows with a non-empty Skip text show in red and are left
    /// out of counts, totals and issuing. It starts empty, so ApplyMode does not preview during
    /// construction.
    /// </summary>
    private List<PaperBatch.Row> _plan = [];
    /// <summary>
    /// Mirrors the paper button's visibility as set in ApplyMode; only the test hook reads it.
    /// </summary>
    private bool _paperShown;

    /// <summary>
    /// Filled only by a successful IssueAll. The send and keep-copy buttons read it when clicked,
    /// so they act on the last issued batch.
    /// </summary>
    internal List<TaxInvoiceRecord> Issued { get; private set; } = [];

    /// <summary>
    /// A selection of -1 falls back to the first issuer, so this needs at least one issuer in the
    /// list.
    /// </summary>
    private string Corp => _issuers[Math.Max(0, _corp.SelectedIndex)].Key;

    public PaperBatchDialog(AppDb db, RecurringTaxRule seed)
    {
        _db = db;
        _issuers = IssuerProfiles.IssueChoices(db);
        Text = "📅 여러 달 일괄 발급";
        StartPosition = FormStartPosition.CenterParent;
        Font = UiHelpers.BaseFont;
        BackColor = Color.White;
        ClientSize = new Size(820, 600);

        _corp = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        foreach (var p in _issuers) _corp.Items.Add(p.DisplayName);
        // Selects the issuer whose key matches the seed's normalized company; with no match
        // FindIndex gives -1 and Max picks index 0.
        _corp.SelectedIndex = Math.Max(0, _issuers.FindIndex(p => p.Key == IssuerProfiles.NormalizeKey(db, seed.OwnCorp)));
        _buyer = new TextBox { Width = 220, Text = seed.BuyerName };
        _bizNo = new TextBox { Width = 130, Text = seed.BuyerBizNo, PlaceholderText = "000-00-00000" };
        // Always the first day of the current month; only year and month are shown, and the day
        // comes from _day.
        _start = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy년 M월", ShowUpDown = true, Width = 110, Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1) };
        _months = new NumericUpDown { Minimum = 1, Maximum = 24, Value = 3, Width = 60 };
        // A seed day of 0 or less defaults to 31, and larger values are clamped, e.g. 45 becomes
        // 31.
        _day = new NumericUpDown { Minimum = 1, Maximum = 31, Value = Math.Clamp(seed.Day > 0 ? seed.Day : 31, 1, 31), Width = 60 };
        _item = new TextBox { Width = 220, Text = seed.ItemText };
        // A negative seed supply shows as 0, which later blocks both IssueAll and the initial
        // preview.
        _supply = new NumericUpDown { Maximum = 100_000_000_000m, ThousandsSeparator = true, Width = 140, Value = Math.Max(0, seed.Supply) };
        _kind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
        _kind.Items.AddRange(["과세", "면세"]);
        _kind.SelectedItem = seed.TaxType == "면세" ? "면세" : "과세";
        _grid = UiHelpers.Grid("PaperBatch");
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        foreach (var (n, h, w) in new[] { ("Date", "작성일", 100), ("Item", "품목", 200), ("Supply", "공급가액", 110), ("Tax", "세액", 90), ("No", "종이 번호", 130), ("State", "발급", 160) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = n, HeaderText = h, Width = w });
        _note = new Label { AutoSize = true, MaximumSize = new Size(780, 0), Padding = new Padding(0, 6, 0, 6) };
        _paperAll = UiHelpers.PrimaryButton("📄 종이로 모두 발급");
        _paperAll.AutoSize = true;
        _paperAll.Click += (_, _) => IssueAll(true);
        _saveAll = UiHelpers.SoftButton("💾 전자 임시보관함에 저장");
        _saveAll.AutoSize = true;
        _saveAll.Click += (_, _) => IssueAll(false);
        _after = new FlowLayoutPanel { AutoSize = true, Visible = false };
        // Passed as a lambda so the send button sees Issued as set after issuing, not the empty
        // list held at construction.
        _after.Controls.Add(PaperSend.Button(this, db, () => Issued));
        var keep = UiHelpers.SoftButton("🖨 가게 보관용 PDF");
        keep.AutoSize = true;
        keep.Click += (_, _) =>
        {
            // Nothing to print before a successful issue.
            if (Issued.Count == 0) return;
            using var dlg = new SaveFileDialog { Filter = "PDF|*.pdf", FileName = PaperSend.FileBase(Issued) + "_보관용.pdf" };
            if (dlg.ShowDialog(this) == DialogResult.OK) File.WriteAllBytes(dlg.FileName, PaperSend.Pdf(_db, Issued, PaperPages.SupplierCopies));
        };
        _after.Controls.Add(keep);

        var form = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 4, Padding = new Padding(10) };
        void Pair(string label, Control c) { form.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 6, 6, 0) }); form.Controls.Add(c); }
        Pair("발행 사업자", _corp); Pair("받는 곳", _buyer);
        Pair("사업자번호", _bizNo); Pair("품목", _item);
        Pair("첫 달", _start); Pair("달 수", _months);
        Pair("작성일(매달)", _day); Pair("공급가액", _supply);
        Pair("구분", _kind);
        var preview = UiHelpers.SoftButton("미리 보기");
        preview.Click += (_, _) => Preview();
        form.Controls.Add(preview);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8) };
        var close = UiHelpers.SoftButton("닫기");
        close.Click += (_, _) => Close();
        buttons.Controls.AddRange([_paperAll, _saveAll, _after, close]);
        var noteRow = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(10, 0, 10, 0) };
        noteRow.Controls.Add(_note);
        // The Fill grid is added first so that, under WinForms docking order, it takes the space
        // left after the top form and the two bottom panels.
        Controls.Add(_grid);
        _grid.Dock = DockStyle.Fill;
        Controls.Add(form);
        Controls.Add(noteRow);
        Controls.Add(buttons);
        CancelButton = close;

        _corp.SelectedIndexChanged += (_, _) => ApplyMode();
        // Leaving a date, count, day or amount field refreshes the preview, but only once a buyer
        // name is present.
        foreach (var c in new Control[] { _start, _months, _day, _supply }) c.Leave += (_, _) => { if (_buyer.Text.Trim().Length > 0) Preview(); };
        ApplyMode();
        // ApplyMode above does not preview here because _plan is still empty; this call previews
        // only when the seed already has a buyer and a positive amount.
        if (_buyer.Text.Trim().Length > 0 && _supply.Value > 0) Preview();
    }

    private void ApplyMode()
    {
        // Choose shows both buttons, Electronic hides the paper button, and Paper hides the draft
        // button.
        var mode = IssueModes.Mode(_db, Corp);
        _paperShown = mode != IssueMode.Electronic;
        _paperAll.Visible = _paperShown;
        _saveAll.Visible = mode != IssueMode.Paper;
        // Re-plans only if something was already previewed, because the paper flag passed to Plan
        // depends on the mode.
        if (_plan.Count > 0) Preview();
    }

    /// <summary>
    /// The partner id is looked up by buyer name among store partners, or is 0 when none is found.
    /// The tax type falls back to 과세 if nothing is selected.
    /// </summary>
    private RecurringTaxRule Rule() => new(
        "", Corp, _buyer.Text.Trim(), _bizNo.Text.Trim(),
        PartnerEntryFilter.FindByName(_db.GetPartners(PartnerKind.Store, ""), _buyer.Text.Trim(), false)?.Id ?? 0,
        (int)_day.Value, _item.Text.Trim(), _supply.Value, Convert.ToString(_kind.SelectedItem) ?? "과세",
        true, "", 0);

    internal void Preview()
    {
        // Plans as paper unless the company is electronic-only, so in Choose mode the preview
        // reflects paper even if the user later saves drafts.
        _plan = PaperBatch.Plan(_db, Rule(), _start.Value, (int)_months.Value,
            IssueModes.Mode(_db, Corp) != IssueMode.Electronic);
        _grid.Rows.Clear();
        foreach (var p in _plan)
        {
            var no = PaperInvoice.Parse(p.Record.PaperNo);
            var row = _grid.Rows.Add(p.Record.IssueDate.ToString("yyyy-MM-dd"),
                TaxInvoiceItems.Parse(p.Record.ItemsJson).FirstOrDefault()?.Name ?? "",
                UiHelpers.Money(p.Record.SupplyAmount), UiHelpers.Money(p.Record.TaxAmount),
                no?.Text ?? "",
                p.Skip.Length > 0 ? p.Skip : (p.BuyerReview ? "거래처 확인 필요" : "발급"));
            // Skipped months show their reason in the state column and are coloured red.
            if (p.Skip.Length > 0)
                _grid.Rows[row].DefaultCellStyle.ForeColor = UiTheme.Danger;
        }
        // Example: three months at 1,000,000 supply and 100,000 tax, one skipped, gives 2 issued,
        // 1 skipped and a total of 2,200,000, with the note in red.
        var ok = _plan.Count(r => r.Skip.Length == 0);
        _note.Text = $"{ok}건 발급 · {_plan.Count - ok}건 건너뜀 · 합계 {UiHelpers.Money(_plan.Where(r => r.Skip.Length == 0).Sum(r => r.Record.SupplyAmount + r.Record.TaxAmount))}원";
        _note.ForeColor = _plan.Count - ok > 0 ? UiTheme.Danger : UiTheme.TextStrong;
    }

    /// <summary>여러 달 발급 — 한 건이라도 이미 발급했으면 전부 보류(PaperBatch.Issue의 InvalidOperation).
    /// 성공하면 발급된 기록은 <see cref="Issued"/>에 담기고, 종이 발급이면 버튼 영역은 보내기·인쇄로 바뀐다.</summary>
    internal bool IssueAll(bool paper)
    {
        if (_buyer.Text.Trim().Length == 0 || _supply.Value <= 0)
        { if (!TaxInvoiceEditForm.QuietForTest) MessageBox.Show(this, "거래처와 공급가액을 넣어 주세요.", "여러 달 일괄 발급"); return false; }
        // Replans with the flag of the button pressed rather than the mode, so the rows issued can
        // differ from the last preview.
        _plan = PaperBatch.Plan(_db, Rule(), _start.Value, (int)_months.Value, paper);
        // Redraws the grid so the user sees why every month was skipped.
        if (_plan.All(r => r.Skip.Length > 0)) { Preview(); return false; }  // 발급할 수 있는 달이 없다
        // Obligation is assessed only for paper issuing, and as of today rather than the invoice
        // dates.
        var assessment = paper ? IssueModes.AssessPaper(_db, Corp, DateTime.Today) : null;
        if (assessment is not null && !IssueModes.ConfirmPaper(this, assessment)) return false;  // 의무 대상·미확인은 가산세 경고 + 확인
        var reviewed = new List<TaxInvoiceRecord>();
        // Each non-skipped row flagged for buyer review must be confirmed. Declining any one
        // cancels the whole batch before anything is issued; the conflicts the user accepted are
        // collected.
        foreach (var p in _plan.Where(r => r.Skip.Length == 0 && r.BuyerReview))
            if (!PaperInvoice.ConfirmDuplicate(this, _db, p.Record, out var conflicts)) return false;
            else reviewed.AddRange(conflicts);
        // The reviewed conflicts travel only inside the paper assessment; for drafts the
        // assessment is null and they are dropped.
        try { Issued = PaperBatch.Issue(_db, _plan, assessment is null
            ? null : assessment with { ReviewedBuyerConflicts = reviewed }); }
        catch (InvalidOperationException ex)
        { Preview(); if (!TaxInvoiceEditForm.QuietForTest) MessageBox.Show(this, ex.Message + "\n\n이미 발급한 건은 목록에서 확인해 주세요.", "여러 달 일괄 발급"); return false; }
        // Rebuilds the grid from a fresh plan; the success message below then replaces the note
        // this writes.
        Preview();
        _note.Text = paper
            ? $"✔ {Issued.Count}건을 종이로 발급했습니다. [📤 보내기 ▾]로 받는 쪽에 PDF(두 장씩 한 파일)를 보내고, 가게 보관용(적색)을 인쇄하세요."
            : $"✔ {Issued.Count}건을 임시보관함에 저장했습니다 — 세금계산서 화면 임시보관함에서 선택해 전자발행하세요.";
        _note.ForeColor = Color.FromArgb(0x15, 0x80, 0x3D);
        // Send and keep-copy buttons appear only after a paper issue. Both issue buttons are then
        // disabled, so this dialog cannot issue the same batch twice.
        _after.Visible = paper;
        _paperAll.Enabled = _saveAll.Enabled = false;
        return true;
    }

    // ---- 테스트 훅 ----
    internal void SetForTest(DateTime start, int months)
    { _start.Value = start; _months.Value = months; Preview(); }
    internal int PlanCountForTest => _plan.Count(r => r.Skip.Length == 0);
    internal bool PaperButtonVisibleForTest => _paperShown;
}

/// <summary>회사별 세금계산서 발급 방식(전자·종이·건마다 선택) 설정과
/// 전자 발급 의무 판정 근거 이력.</summary>
internal static class IssueModes
{
    private const string ModeKey = "tax.issue_mode.";   // + 회사 키
    private const string ObligedKey = "tax.e_obliged.";
    private const string EvidenceKey = "tax.paper_obligation_history.";
    public const string ObligedWarning = "전자세금계산서 의무 대상입니다 — 종이 발급은 가산세 대상입니다.";
    internal static Func<string, bool>? ConfirmForTest;        // 테스트가 주입한다

    /// <summary>
    /// A company key that normalizes to null or empty is stored under "main", so all such companies
    /// share one set of settings.
    /// </summary>
    private static string K(AppDb db, string corp)
    { var k = IssuerProfiles.NormalizeKey(db, corp); return string.IsNullOrEmpty(k) ? "main" : k; }

    /// <summary>
    /// Any stored text other than the two mode words, including empty or missing, reads as Choose.
    /// </summary>
    public static IssueMode Mode(AppDb db, string corp) => db.GetSetting(ModeKey + K(db, corp), "").Trim() switch
    { "전자" => IssueMode.Electronic, "종이" => IssueMode.Paper, _ => IssueMode.Choose };

    /// <summary>
    /// Choose is saved as an empty string, which Mode reads back as Choose.
    /// </summary>
    public static void SetMode(AppDb db, string corp, IssueMode mode)
        => db.SaveSetting(ModeKey + K(db, corp), mode switch { IssueMode.Electronic => "전자", IssueMode.Paper => "종이", _ => "" });

    public static string ModeText(IssueMode m) => m switch
    { IssueMode.Electronic => "전자(팝빌)만", IssueMode.Paper => "종이만", _ => "건마다 선택" };

    /// <summary>설정에 저장된 전자 발급 의무 여부. 비어 있으면 null.</summary>
    public static bool? ObligedSetting(AppDb db, string corp) => db.GetSetting(ObligedKey + K(db, corp), "").Trim() switch
    { "1" => true, "0" => false, _ => null };

    public static bool SuggestObliged(IssuerProfile p) => p.IsCorporation;  // 제안값 — 법인이면 의무

    /// <summary>판정값. 오늘까지 적용된 가장 최근 판정 근거를 쓰고, 없으면 설정값,
    /// 그것도 없으면 제안값을 쓴다.</summary>
    public static bool Obliged(AppDb db, string corp)
        => EvidenceAt(db, corp, DateTime.Today)?.Obliged ?? ObligedSetting(db, corp) ?? SuggestObliged(IssuerProfiles.Find(db, corp));

    /// <summary>
    /// Null clears the setting, so ObligedSetting returns null and Obliged falls back to the
    /// suggestion.
    /// </summary>
    public static void SetObliged(AppDb db, string corp, bool? value)
        => db.SaveSetting(ObligedKey + K(db, corp), value is null ? "" : value == true ? "1" : "0");

    internal sealed record Evidence(bool? Obliged, DateTime EffectiveFrom, string Source);

    internal sealed record PaperAssessment(
        string Issuer, string DisplayName, bool? Obliged, Evidence? Evidence,
        IReadOnlyList<TaxInvoiceRecord>? ReviewedBuyerConflicts = null)
    {
        /// <summary>
        /// Display label for the three states of Obliged; null means the obligation is
        /// undetermined.
        /// </summary>
        public string Judgment => Obliged == true ? "전자 의무 대상" : Obliged == false ? "종이 가능 확인"
            : "발급 전 사용자 확인";
    }

    private static List<Evidence> ReadEvidence(AppDb db, string corp)
    {
        var raw = db.GetSetting(EvidenceKey + K(db, corp), "");
        // A missing setting and unparseable JSON both yield an empty list, so either case behaves
        // as having no evidence.
        if (raw.Length == 0) return [];
        try { return JsonSerializer.Deserialize<List<Evidence>>(raw) ?? []; }
        catch (JsonException) { return []; }
    }

    internal static Evidence? LatestEvidence(AppDb db, string corp)
        => ReadEvidence(db, corp).MaxBy(e => e.EffectiveFrom);

    /// <summary>
    /// Picks the latest entry effective on or before the day. With entries effective in the first
    /// and seventh month, a query in the third month gives the first; with no such entry MaxBy
    /// returns null.
    /// </summary>
    internal static Evidence? EvidenceAt(AppDb db, string corp, DateTime on)
        => ReadEvidence(db, corp).Where(e => e.EffectiveFrom <= on.Date).MaxBy(e => e.EffectiveFrom);

    internal static void SaveEvidence(AppDb db, string corp, Evidence evidence)
    {
        var src = evidence.Source.Trim();
        // A blank source is rejected, so every stored obligation state carries its basis.
        if (src.Length == 0) throw new InvalidOperationException("전자 의무 상태와 확인 근거를 입력해 주세요.");
        var date = evidence.EffectiveFrom.Date;
        var list = ReadEvidence(db, corp);
        // One entry per effective day: saving again for the same day replaces the earlier entry.
        list.RemoveAll(e => e.EffectiveFrom == date);
        list.Add(evidence with { EffectiveFrom = date, Source = src });
        // Stored oldest first, with the time of day dropped from EffectiveFrom.
        db.SaveSetting(EvidenceKey + K(db, corp),
            JsonSerializer.Serialize(list.OrderBy(e => e.EffectiveFrom)));
    }

    internal static PaperAssessment AssessPaper(AppDb db, string corp, DateTime on)
    {
        var issuer = IssuerProfiles.Find(db, corp);
        var evidence = EvidenceAt(db, corp, on);
        // Unlike Obliged, a false setting is not relied on here. Without dated evidence the result
        // is true if the setting says obliged or the issuer is a corporation, and null otherwise,
        // never false. Example: a non-corporate issuer with setting "0" and no evidence gets null
        // and must still confirm. Evidence whose Obliged is null also falls through to this rule.
        var obliged = evidence?.Obliged ?? (ObligedSetting(db, corp) == true || SuggestObliged(issuer) ? true : null);
        return new(issuer.Key, issuer.DisplayName, obliged, evidence);
    }

    internal static bool ConfirmPaper(IWin32Window owner, PaperAssessment assessment)
    {
        // 의무 대상·판정 미확정은 발급 직전에 가산세 주의를 거친다.
        // 의무 대상이 아니면(Obliged==false) 통과.
        if (assessment.Obliged == false) return true;
        // True gets the penalty warning; null asks the user to confirm they have checked the
        // obligation notice and its effective date.
        var msg = assessment.Obliged == true
            ? assessment.DisplayName + "\n\n⚠ 전자세금계산서 의무 대상입니다 — 종이 발급은 가산세 대상입니다.\n\n그래도 종이로 발급할까요?"
            : assessment.DisplayName + "\n\n전자 발급 의무 확인 기록이 없습니다. 의무 통지와 적용일을 확인하셨으면 종이로 발급할 수 있습니다.\n\n확인하고 종이로 발급할까요?";
        // An injected test delegate answers first; after that, quiet test mode passes without
        // asking.
        if (ConfirmForTest is { } confirm) return confirm(msg);
        // 테스트 조용 모드에서는 확인 없이 통과한다.
        if (TaxInvoiceEditForm.QuietForTest) return true;
        // The default button is No, so pressing Enter does not issue on paper.
        return MessageBox.Show(owner, msg, "종이 세금계산서 — 가산세 주의",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }
}
