/*
 * Builds one editable grid row per issuer from IssuerProfiles.IssueChoices, prefilled from the
 * stored issue mode and the latest saved obligation evidence. The lists _modes and _obligation are
 * filled in the same order as _issuers, and SaveAll pairs them by index. SaveAll checks and stages
 * every row first, writes modes and changed evidence only after all rows pass, and then stores the
 * buyer-name bracket setting. Cancel closes the dialog without writing anything.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 사업자별 세금계산서 발급 방식(종이·전자)과 전자 발급 의무·적용일·확인 근거를 입력하는 창.
/// </summary>
internal sealed class IssueModeDialog : FitDialogForm
{
    private readonly AppDb _db;
    private readonly List<IssuerProfile> _issuers;
    /// <summary>
    /// Holds one entry per issuer, at the same index as _issuers; SaveAll and SetForTest read it by
    /// row number.
    /// </summary>
    private readonly List<ComboBox> _modes = new();
    /// <summary>
    /// Holds the obligation status, effective date and source box for each issuer row, at the same
    /// index as _issuers.
    /// </summary>
    private readonly List<(ComboBox Status, DateTimePicker From, TextBox Source)> _obligation = new();
    private readonly CheckBox _stripParen = new()
    {
        Text = "공급받는자 상호 끝 괄호 빼고 보내기  (예: 가나상사(동네상회) → 가나상사)",
        AutoSize = true,
        Margin = new Padding(0, 8, 24, 0),
    };

    public IssueModeDialog(AppDb db)
    {
        _db = db;
        _issuers = IssuerProfiles.IssueChoices(db);
        Text = "세금계산서 발급 방식 (종이·전자)";
        StartPosition = FormStartPosition.CenterParent;
        // The height grows by 44 px per issuer, so three issuers give 260 + 132 = 392.
        Size = new Size(960, 260 + 44 * _issuers.Count);
        Font = UiHelpers.BaseFont;
        BackColor = Color.White;

        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(14),
        };
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(body);

        body.Controls.Add(UiHelpers.PageHeader(
            "🧾 세금계산서 발급 방식",
            "전자 발급 의무와 적용일·근거를 입력해 주세요."), 0, 0);

        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 5,
            AutoSize = true,
            AutoScroll = true,
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        string[] headers = { "사업자", "발급 방식", "전자 발급 의무", "적용일", "확인 근거" };
        // Controls added without a cell position fill the five-column grid row by row. The headers
        // therefore form the first row, and each issuer below adds exactly five controls to stay
        // aligned with these columns.
        for (var col = 0; col < headers.Length; col++)
        {
            var head = headers[col];
            grid.Controls.Add(new StandardIconLabel
            {
                Text = head,
                AutoSize = true,
                Font = UiHelpers.HeaderFont,
                Margin = new Padding(0, 4, 0, 6),
            });
        }

        foreach (var who in _issuers)
        {
            grid.Controls.Add(new StandardIconLabel
            {
                Text = who.DisplayName,
                AutoSize = true,
                MaximumSize = new Size(220, 0),
                Padding = new Padding(0, 7, 0, 0),
            });
            var mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
            // Index i is read as (IssueMode)i here and again in SaveAll, so the item order must
            // follow the enum's numbering.
            mode.Items.AddRange([
                IssueModes.ModeText(IssueMode.Choose),
                IssueModes.ModeText(IssueMode.Electronic),
                IssueModes.ModeText(IssueMode.Paper),
            ]);
            mode.SelectedIndex = (int)IssueModes.Mode(db, who.Key);
            _modes.Add(mode);
            grid.Controls.Add(mode);

            var saved = IssueModes.LatestEvidence(db, who.Key);
            var status = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 132 };
            status.Items.AddRange(["확인 전", "전자 의무 대상", "종이 가능 확인"]);
            // A missing record and a record with no decision both select index 0, "확인 전".
            status.SelectedIndex = saved?.Obliged switch
            {
                true => 1,
                false => 2,
                null => 0,
            };
            var from = new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "yyyy-MM-dd",
                Width = 110,
                Value = saved?.EffectiveFrom ?? DateTime.Today,
            };
            // Saved source text is restored only for a decided status. The box is enabled only
            // when the status is index 1 or 2.
            var source = new TextBox
            {
                Dock = DockStyle.Top,
                Text = saved?.Obliged.HasValue == true ? saved.Source : "",
                PlaceholderText = "국세청 통지, 세무사 확인 등",
                MaxLength = 120,
                Enabled = status.SelectedIndex > 0,
            };
            // Keeps the source box enabled in step with the status: a decision requires typed
            // evidence.
            status.SelectedIndexChanged += (_, _) => source.Enabled = status.SelectedIndex > 0;
            _obligation.Add((status, from, source));
            grid.Controls.Add(status);
            grid.Controls.Add(from);
            grid.Controls.Add(source);
        }
        body.Controls.Add(grid, 0, 1);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        var accept = UiHelpers.PrimaryButton("저장");
        accept.Click += (_, _) =>
        {
            // If SaveAll returns false, the dialog stays open so the user can correct the flagged
            // row.
            if (SaveAll()) DialogResult = DialogResult.OK;
        };
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        var recurring = UiHelpers.SoftButton("📅 매달 자동 작성…");
        recurring.Click += (_, _) =>
        {
            using var dialog = new RecurringTaxDialog(_db, null);
            dialog.ShowDialog(this);
        };
        // Shows the current stored flag. SaveAll writes the checkbox back as "1" or "0".
        _stripParen.Checked = TaxInvoiceRules.StripParen(db);
        new HelpTip().SetToolTip(_stripParen,
            "전자발행·인쇄 양식의 공급받는자 상호에만 적용됩니다. 거래처 카드 이름은 그대로입니다.");
        buttons.Controls.AddRange([accept, cancel, recurring, _stripParen]);
        body.Controls.Add(buttons, 0, 2);
        CancelButton = cancel;
        DialogFit.Apply(this);
    }

    /// <summary>저장 버튼과 같은 경로 — 검증·저장을 화면 조작 없이 테스트하려고 노출.</summary>
    internal bool SaveAll()
    {
        var staged = new List<(IssuerProfile Who, IssueMode Mode, IssueModes.Evidence? Evidence)>();
        for (var i = 0; i < _issuers.Count; i++)
        {
            var who = _issuers[i];
            // Math.Max turns a missing selection (-1) into 0, the first enum value.
            var mode = (IssueMode)Math.Max(0, _modes[i].SelectedIndex);
            var obligationUi = _obligation[i];
            var previous = IssueModes.LatestEvidence(_db, who.Key);
            bool? obligation = obligationUi.Status.SelectedIndex switch
            {
                1 => true,
                2 => false,
                _ => null,
            };
            // An undecided row gets a fixed source text, so it can never fail the empty check. A
            // decided row needs non-blank trimmed text, otherwise the whole save stops before
            // anything is written.
            var source = obligation == null
                ? "재확인 요청"
                : obligationUi.Source.Text.Trim();
            if (source.Length == 0)
            {
                MessageBox.Show(this, who.DisplayName + "의 확인 근거를 입력해 주세요.", "발급 방식");
                obligationUi.Source.Focus();
                return false;
            }
            // No evidence is built when both the new and the previous status are undecided.
            // Resetting a saved decision to undecided does produce a record, with a null decision
            // and the re-check text.
            var evidence = obligation == null && previous?.Obliged == null
                ? null
                : new IssueModes.Evidence(
                    obligation,
                    obligationUi.From.Value.Date,
                    source);
            // For an undecided row, the obligation falls back to AssessPaper's result for today.
            var obliged = obligation ?? IssueModes.AssessPaper(_db, who.Key, DateTime.Today).Obliged;
            // If the stored mode is already Paper and the issuer is stored as obliged, the paper
            // warning is not shown again.
            var confirmedPaperObligation = IssueModes.Mode(_db, who.Key) == IssueMode.Paper &&
                                           IssueModes.Obliged(_db, who.Key);
            // Choosing Paper for an obliged issuer needs the user's confirmation. Declining aborts
            // the save for every row.
            if (mode == IssueMode.Paper &&
                obliged == true &&
                !confirmedPaperObligation &&
                !IssueModes.ConfirmPaper(this, new IssueModes.PaperAssessment(who.Key, who.DisplayName, true, evidence, null)))
            {
                return false;
            }
            // Evidence that compares equal to the latest saved record is staged as null, so
            // SaveEvidence is skipped for it.
            staged.Add((who, mode, evidence == previous ? null : evidence));
        }
        // Writing starts only after every row has passed, so a rejected row stops the save before
        // any issuer's mode or evidence is stored.
        foreach (var item in staged)
        {
            IssueModes.SetMode(_db, item.Who.Key, item.Mode);
            if (item.Evidence != null) IssueModes.SaveEvidence(_db, item.Who.Key, item.Evidence);
        }
        _db.SaveSetting("taxinvoice.buyer_strip_paren", _stripParen.Checked ? "1" : "0");
        return true;
    }

    internal CheckBox StripParenForTest => _stripParen;

    /// <summary>
    /// Sets a fixed source text so the row passes the empty-source check in SaveAll.
    /// </summary>
    internal void SetForTest(int row, IssueMode mode, bool obliged)
    {
        _modes[row].SelectedIndex = (int)mode;
        _obligation[row].Status.SelectedIndex = obliged ? 1 : 2;
        _obligation[row].Source.Text = "시험용 확인";
    }
}
