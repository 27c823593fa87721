/*
 * Checks a batch of invoice documents against their deadlines and, when any is late, shows a red
 * strip with estimated penalties and collects a reason from the user. Evaluate or ForceLate
 * assesses every document, keeps the worst deadline, and fills the title and the collapsible
 * detail text. Each reason pick, text edit or check box change raises Changed, so the host can
 * re-read Ready and the output properties. UseIssuer must be called before Evaluate for the issuer
 * to reach the assessment.
 */
using System.Diagnostics; using System.Drawing; using System.Windows.Forms;
namespace JalvaTec;

/// <summary>발행 입력창에 붙는 지연 경고 + 사유 줄. 사유가 필요한 단계일 때 나타납니다(발급기한·신고기한·1년). 경고할 건이 없으면 숨습니다. <see cref="MakeLetterRequested"/>를 달면 「거래처 안내문」 버튼이 켜집니다.</summary>
internal sealed class LateNoticePanel : UserControl
{
    /// <summary>
    /// Custom must stay a member of this array: picking the radio button with that text reveals the
    /// free-text box, and ReasonText then reads that box instead of the label.
    /// </summary>
    public static readonly string[] Reasons = ["담당자 누락", "금액 정산 지연", "거래처 요청", Custom];
    private const string Custom = "직접 입력";
    public const string Disclaimer = "이 안내와 금액은 참고용입니다. 실제 가산세와 신고는 세무사와 꼭 확인하세요.";

    private Action? _makeLetter;
    private TaxInvoiceRules.Deadline? _worst;
    /// <summary>
    /// Set only by ForceLate and never cleared, so every later Evaluate on this control shows the
    /// strip whenever at least one document is passed.
    /// </summary>
    private bool _forced;
    private bool _active;
    private bool _needAck2;
    private IssuerProfile? _issuer;

    private string Picked => _picks.FirstOrDefault(p => p.Checked)?.Text ?? "";

    public event Action? Changed;

    /// <summary>「거래처 안내문」 버튼을 부탁합니다. 핸들러가 없으면 버튼은 숨은 채입니다.</summary>
    public event Action? MakeLetterRequested
    {
        // The letter button is visible exactly while at least one handler is attached, so removing
        // the last handler hides it again.
        add { _makeLetter += value; _letter.Visible = _makeLetter is not null; }
        remove { _makeLetter -= value; _letter.Visible = _makeLetter is not null; }
    }

    public static void OpenLetter(IWin32Window owner, AppDb db, TaxInvoiceRecord record, string reasonText)
        => ReasonDocDialog.OpenForLate(owner, db, record, reasonText);

    /// <summary>tax_invoices에 아직 없던 서류로 안내문을 엽니다.</summary>
    public static void OpenLetter(IWin32Window owner, AppDb db, TaxInvoiceRules.Doc doc, Partner buyer,
        string claimType, string reasonText, string ownCorp = "")
        => ReasonDocDialog.OpenForLate(owner, db, ReasonDocDialog.RecordFromDoc(doc, buyer, claimType, "") with { OwnCorp = ownCorp }, reasonText);

    internal void UseIssuer(IssuerProfile issuer) => _issuer = issuer;

    private readonly Label _title = new()
    {
        AutoSize = true, Font = new Font("맑은 고딕", 10f, FontStyle.Bold),
        ForeColor = Color.FromArgb(185, 28, 28)
    };

    private readonly RadioButton[] _picks = Reasons.Select(r => new RadioButton
        { Text = r, AutoSize = true, Margin = new Padding(0, 4, 14, 0) }).ToArray();
    private readonly TextBox _detail = new()
        { Width = 260, PlaceholderText = "사유를 적어 주세요", MaxLength = 150, Visible = false };
    private readonly CheckBox _remark = new() { Text = "비고란에 사유 인쇄(거래처가 봅니다)", AutoSize = true };
    private readonly CheckBox _ack2 = new()
        { Text = "이 매출이 부가세 신고에 들어간 것을 확인했습니다.", AutoSize = true };
    private readonly Label _more = new()
    {
        AutoSize = true, MaximumSize = new Size(900, 0),
        ForeColor = UiTheme.TextSecondary, Font = new Font("맑은 고딕", 8.5f)
    };
    private readonly LinkLabel _moreLink = new()
        { Text = "더 보기", AutoSize = true, Margin = new Padding(8, 6, 0, 0) };
    private readonly FlowLayoutPanel _extra = new()
        { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 0), Visible = false };
    private readonly Button _letter = new()
        { Text = "거래처 안내문", AutoSize = true, Visible = false, FlatStyle = FlatStyle.System,
            Margin = new Padding(12, 1, 0, 0) };

    public LateNoticePanel()
    {
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = Color.FromArgb(254, 242, 242);
        Padding = new Padding(10, 8, 10, 8); Margin = new Padding(0, 6, 0, 0); Visible = false;

        var col = new FlowLayoutPanel
            { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Dock = DockStyle.Fill };
        var pickRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 0) };
        pickRow.Controls.Add(new Label { Text = "사유", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        pickRow.Controls.AddRange(_picks);
        pickRow.Controls.Add(_detail); pickRow.Controls.Add(_moreLink);

        _remark.Margin = new Padding(3, 5, 0, 0);
        var extraRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        extraRow.Controls.AddRange([_remark, _letter]);
        var moreCol = new FlowLayoutPanel
            { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = Padding.Empty };
        moreCol.Controls.AddRange([_more, extraRow]);
        _extra.Controls.Add(moreCol);
        col.Controls.AddRange([_title, pickRow, _ack2, _extra]);

        // The detail block starts hidden, and this link toggles it and swaps its own label to
        // match.
        _moreLink.LinkClicked += (_, _) => { _extra.Visible = !_extra.Visible; _moreLink.Text = _extra.Visible ? "접기" : "더 보기"; };
        _letter.Click += (_, _) => _makeLetter?.Invoke();
        Controls.Add(col);
        foreach (var pick in _picks)
            pick.CheckedChanged += (_, _) =>
            {
                // The radio buttons share pickRow, so checking one unchecks the previous one; this
                // early return keeps Changed from firing twice for a single pick.
                if (!pick.Checked) return;
                _detail.Visible = pick.Text == Custom;
                // The focus call is guarded by CanFocus because the strip may still be hidden when
                // a pick is made.
                if (_detail.Visible && _detail.CanFocus) _detail.Focus();
                Changed?.Invoke();
            };
        _detail.TextChanged += (_, _) => Changed?.Invoke();
        _ack2.CheckedChanged += (_, _) => Changed?.Invoke();
        _remark.CheckedChanged += (_, _) => Changed?.Invoke();
    }

    /// <summary>docs: (작성일, 세금계산서 여부, 공급가액).</summary>
    public void Evaluate(AppDb db, IEnumerable<(DateTime WriteDate, bool Taxable, decimal Supply)> docs,
        DateTime today, bool modify = false)
    {
        var ev = docs.Select(d => (Doc: d, Dl: TaxInvoiceRules.Assess(db, _issuer, d.WriteDate, today, d.Taxable))).ToList();
        // OrderByDescending is stable, so when several documents share the top level, the first
        // one passed becomes _worst.
        _worst = ev.Count == 0 ? null : ev.OrderByDescending(x => x.Dl.Level).First().Dl;
        // The strip is hidden when there are no documents, or when the worst one is not late and
        // no force is set. A forced strip whose worst document is on time falls through to the
        // default title text.
        if (_worst is null || (!_worst.IsLate && !_forced)) { Visible = _active = false; _needAck2 = false; Changed?.Invoke(); return; }

        var both = ev.Where(x => x.Dl.IsLate).ToList();
        string cost = "";
        // In modify mode no penalty figures are computed, so both the title and the per-document
        // lines go without amounts.
        if (!modify && both.Count > 0)
        {
            var costs = both.Select(x => TaxInvoiceRules.EstimatePenalty(x.Dl, x.Doc.Supply)).ToList();
            // A missing buyer amount counts as 0, and the buyer part is appended only when the sum
            // is positive. Example: our amounts 10,000 and 5,000 with no buyer amounts give " ·
            // 가산세 약 15,000원".
            decimal total = costs.Sum(c => c.AbonAmt ?? 0);
            cost = $" · 가산세 약 {costs.Sum(c => c.OurAmt):#,0}원" + (total > 0 ? $"(거래처 {total:#,0}원)" : "");
        }
        // The count suffix appears only for two or more late documents, for example " 3건".
        string more = both.Count > 1 ? $" {both.Count}건" : "";
        _title.Text = _worst.Level switch
        {
            TaxInvoiceRules.DeadlineLevel.Expired => "신고기한에서 1년 지남" + more + cost + " · 거래처가 공제받지 못합니다",
            TaxInvoiceRules.DeadlineLevel.TooLate => "신고기한 지남" + more + " · 미발급" + cost,
            TaxInvoiceRules.DeadlineLevel.Late => $"발급기한 {Short(_worst.IssueBy, today)} 지남{more} · 지연발급{cost}",
            _ => "팝빌이 지연발행 확인을 요청했습니다"
        };

        var lines = both.Select(x => $"· {(x.Doc.Taxable ? "세금계산서" : "계산서")} {x.Doc.WriteDate:yyyy-MM-dd}: {x.Dl.Message}"
            + (modify ? "" : Cost(x.Dl, x.Doc.Supply))).ToList();
        // These advice lines depend on DeadlineLevel ordering: TooLate and every level above it
        // count.
        if (_worst.Level >= TaxInvoiceRules.DeadlineLevel.TooLate && _worst.Taxable)
            lines.Add("· 발행하지 않으면 거래처가 세무서에 '매입자발행세금계산서'를 신청할 수 있습니다(과세기간 끝난 날부터 1년 안).");
        if (_worst.Level >= TaxInvoiceRules.DeadlineLevel.TooLate) lines.Add("· 세무사와 먼저 상의하세요.");
        lines.Add("· " + Disclaimer);
        _more.Text = string.Join("\n", lines);

        // The second confirmation is required only when the worst document is taxable and at
        // TooLate or above; otherwise _ack2 stays hidden and Ready ignores it.
        _needAck2 = _worst.Level >= TaxInvoiceRules.DeadlineLevel.TooLate && _worst.Taxable;
        _ack2.Visible = _needAck2;
        Visible = _active = true; Changed?.Invoke();
    }

    private static string Cost(TaxInvoiceRules.Deadline a, decimal supply)
    {
        var (oAmt, bAmt, bLabel) = TaxInvoiceRules.EstimatePenalty(a, supply);
        // When the buyer amount is null, only its label is printed and no buyer figure is given.
        return $"\n   예상 우리 {oAmt:#,0}원 · " + (bAmt is { } b ? $"거래처 {b:#,0}원({bLabel})" : bLabel);
    }

    /// <summary>
    /// A date in the current year prints as month/day, for example 3/5; any other year prints as
    /// 2024-03-05.
    /// </summary>
    private static string Short(DateTime d, DateTime today) => d.Year == today.Year ? $"{d.Month}/{d.Day}" : $"{d:yyyy-MM-dd}";

    /// <summary>기한 판단과 상관없이 경고를 띄웁니다.</summary>
    public void ForceLate(AppDb db, IEnumerable<(DateTime WriteDate, bool Taxable, decimal Supply)> docs, DateTime today)
    {
        _forced = true;
        Evaluate(db, docs, today);
    }

    /// <summary>경고할 건이 있는가.</summary>
    public bool NeedsAck => _active && (_forced || (_worst is { IsLate: true }));

    public bool Active => _active;

    public string ReasonText
    {
        // If no pick is made, the result is empty. A Custom pick with a blank or whitespace-only
        // box is also empty, which keeps Ready false.
        get { string p = Picked, d = _detail.Text.Trim(); string t = p is Custom ? d : p; return t.Length > 150 ? t[..150] : t; }
    }

    /// <summary>확인창에 붙는 줄</summary>
    public string ConfirmLine => NeedsAck ? $"⚠ {_title.Text}\n   사유: {ReasonText}\n" : "";

    /// <summary>발행 버튼을 켤 조건</summary>
    public bool Ready => !NeedsAck || (ReasonText.Length > 0 && (!_needAck2 || _ack2.Checked));

    /// <summary>
    /// A null _worst, or any level other than TooLate and Expired, maps to "late".
    /// </summary>
    public string LevelCode => _worst?.Level switch
    {
        TaxInvoiceRules.DeadlineLevel.TooLate => "toolate",
        TaxInvoiceRules.DeadlineLevel.Expired => "expired",
        _ => "late"
    };

    /// <summary>서류의 증빙으로 보내는 지연 도장. 아직 입력 중이면 null.</summary>
    public object? Payload()
        => NeedsAck && Ready ? new { ack = true, level = LevelCode, reasonCode = Picked, reasonText = ReasonText, ackAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), ackUser = Environment.UserName } : null;

    /// <summary>비고란에 인쇄할 문장</summary>
    public string? RemarkLine => NeedsAck && _remark.Checked && ReasonText.Length > 0 ? "지연발급 사유: " + ReasonText : null;

    public string EmailSubject(DateTime writeDate, string companyName)
        => NeedsAck ? $"[지연발급 안내] {writeDate:yyyy년 M월}분 세금계산서 - {companyName}" : "";

    internal string BodyTextForTest => _title.Text + "\n" + _more.Text;
    internal string ShownTextForTest => _title.Text;
    internal bool Ack2VisibleForTest => _needAck2;
    internal bool LetterHookedForTest => _makeLetter is not null;
    internal void ClickLetterForTest() => _makeLetter?.Invoke();
    /// <summary>
    /// reasonIndex indexes Reasons, so index 3 selects Custom and makes detail the reason text.
    /// </summary>
    internal void FillForTest(int reasonIndex, string detail, bool ack2 = false, bool remark = false)
    {
        _picks[reasonIndex].Checked = true; _detail.Text = detail; _ack2.Checked = ack2; _remark.Checked = remark;
    }
}
