/*
 * Walks a store, or a chosen sub business, through a five-step first-time setup for electronic tax
 * invoices: confirm the business with the tax authority, join the Popbill link service with a
 * recorded consent, prepare a certificate, register it, then finish. The constructor fills shared
 * input fields from app settings or from the sub business profile. Each Go call rebuilds the
 * right-hand body for one step, and PaintSteps redraws the step list and consent bar from the
 * _done flags and the last server status in _pb. Button handlers run the server calls for
 * verification, join, consent recording or withdrawal, and certificate URL and status polling,
 * then update _done and _pb before repainting. On first show the dialog refreshes status and jumps
 * to the first unfinished step, and a block of internal members lets tests drive and inspect it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;

namespace JalvaTec;

/// <summary>
/// 매장 최초 1회 설정 안내 — 사업자확인 → 팝빌 연동 가입 → 공동인증서 준비 → 인증서 등록 → 완료.
/// 이미 완료된 단계는 건너뜁니다.
/// </summary>
internal sealed class TaxInvoiceOnboardingDialog : FitDialogForm
{
    /// <summary>
    /// Store for settings, activity log and every server call below; each lookup and save in the
    /// dialog goes through it.
    /// </summary>
    private readonly AppDb _db;
    /// <summary>
    /// Left list titles; the index matches _done, _stepLabels and the case numbers in Go.
    /// </summary>
    internal static readonly string[] StepNames = { "사업자 확인", "팝빌 연동 가입", "인증서 준비", "인증서 등록", "완료" };
    /// <summary>
    /// Amber used for consent warnings in the step list and for ShowWarn text.
    /// </summary>
    private static readonly Color Warn = Color.FromArgb(180, 83, 9);
    /// <summary>
    /// Current step 0–4; written only by Go, which clamps it.
    /// </summary>
    private int _step;
    private readonly Label[] _stepLabels = new Label[5];
    private readonly Panel _body = new() { Dock = DockStyle.Fill, Padding = new Padding(16, 10, 16, 10), AutoScroll = true };
    private readonly Button _prev = UiHelpers.SoftButton("◀ 이전");
    private readonly Button _next = UiHelpers.PrimaryButton("다음 ▶");
    /// <summary>
    /// Per-step completion flags. Index 0 comes from the local verification record, 1–4 from the
    /// server status, and steps 2 and 3 are always set together from the certificate flag.
    /// </summary>
    private readonly bool[] _done = new bool[5];
    /// <summary>
    /// Last server status; null until the first refresh finishes, and the pattern checks on it
    /// treat null as no warning and not joined-unknown.
    /// </summary>
    private TaxInvoiceIssuer.PbStatus? _pb;
    /// <summary>
    /// Cancels the certificate polling loop; replaced on each new poll and cancelled when the form
    /// closes.
    /// </summary>
    private CancellationTokenSource? _poll;

    // 2단계 입력
    private readonly TextBox _name = new() { Width = 300 };
    /// <summary>
    /// Business number; made read-only for a sub business because the profile key supplies it.
    /// </summary>
    private readonly TextBox _bizNo = new() { Width = 160 };
    private readonly TextBox _ceo = new() { Width = 160 };
    /// <summary>
    /// Optional opening date: the check box state, not the value, decides whether VerifyAsync does
    /// the full match or the status-only lookup, and whether SaveCompany stores a date or an empty
    /// string.
    /// </summary>
    private readonly DateTimePicker _openDate = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 130, ShowCheckBox = true, Checked = false };
    private readonly TextBox _addr = new() { Width = 420 };
    private readonly TextBox _bizType = new() { Width = 160 };
    private readonly TextBox _bizItem = new() { Width = 160 };
    private readonly TextBox _email = new() { Width = 260 };
    private readonly Label _verifyResult = new() { AutoSize = true, MaximumSize = new Size(620, 0), Font = new Font("맑은 고딕", 10F, FontStyle.Bold) };
    private readonly TextBox _contact = new() { Width = 200 };
    private readonly TextBox _contactEmail = new() { Width = 260 };
    private readonly TextBox _contactTel = new() { Width = 200 };
    /// <summary>
    /// Consent check; it gates both join buttons through PaintJoin.
    /// </summary>
    private readonly CheckBox _agree = new() { Text = "동의합니다", AutoSize = true, Checked = false, Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold), ForeColor = Color.FromArgb(30, 58, 138), Margin = new Padding(0, 4, 0, 0) };
    /// <summary>
    /// Clickable consent sentence; a click toggles _agree, so the whole text acts as the check box
    /// label.
    /// </summary>
    private readonly Label _agreeText = new() { Text = PopbillNotice.Consent().CheckText, AutoSize = true, MaximumSize = new Size(620, 0), Cursor = Cursors.Hand, Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold), ForeColor = Color.FromArgb(30, 58, 138), Margin = new Padding(0, 0, 0, 0) };
    private readonly Button _join = UiHelpers.PrimaryButton("팝빌 연동 가입하기");
    private readonly Button _recordConsent = UiHelpers.PrimaryButton("동의 기록하기");
    /// <summary>
    /// Top bar text, swapped between the missing and withdrawn notices by PaintSteps; clicking it
    /// goes to step 2 (index 1).
    /// </summary>
    private readonly Label _consentNotice = new()
    {
        Text = $"⚠ {ConsentMissingNotice}",
        AutoSize = true,
        Cursor = Cursors.Hand,
        Margin = Padding.Empty,
        ForeColor = Color.FromArgb(146, 64, 14),
        Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold),
    };
    /// <summary>
    /// Docked top bar, hidden until PaintSteps finds consent missing; it stays in place whichever
    /// step is shown.
    /// </summary>
    private readonly Panel _consentBar = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Visible = false,
        Cursor = Cursors.Hand,
        Padding = new Padding(16, 8, 8, 8),
        BackColor = Color.FromArgb(254, 243, 199),
    };
    /// <summary>
    /// Result labels are fields, so they survive Go rebuilds and a message shown before a step
    /// change is still there when the step comes back.
    /// </summary>
    private readonly Label _joinResult = new() { AutoSize = true, MaximumSize = new Size(620, 0), Font = new Font("맑은 고딕", 10F, FontStyle.Bold) };
    private readonly Label _certResult = new() { AutoSize = true, MaximumSize = new Size(620, 0), Font = new Font("맑은 고딕", 10F, FontStyle.Bold) };
    private bool _consentNoticeOn; // 직전 갱신에서 방금 채워짐 — 렌더가 봄
    internal const string ConsentMissingNotice = "팝빌 정보 제공 동의 기록이 없습니다 — [연동 가입·인증서]에서 동의해 주세요";
    internal const string ConsentWithdrawnNotice =
        "팝빌 정보 제공 동의를 철회한 상태입니다 — 다시 동의하려면 아래에서 동의를 기록해 주세요.";
    internal const string WithdrawConfirmText =
        "철회하면 회사는 해당 사업자에 대한 새로운 연동 가입 신청을 하지 않습니다."
        + " 이미 가입된 팝빌 회원 정보와 그 회원으로 하는 전자세금계산서·전자계산서 발행은 계속되며,"
        + " 팝빌 회원 정보의 삭제(탈퇴)는 팝빌에 요청하여야 합니다.";
    private const string JoinFirst = "아직 팝빌 연동 가입을 하지 않았습니다 — 왼쪽 '2. 팝빌 연동 가입'에서 [팝빌 연동 가입하기]를 먼저 해 주세요(가입해야 인증서를 등록할 수 있습니다).";

    /// <param name="issuer">서브 사업자면 그 사업자의 설정을 한다(null = 메인).</param>
    public TaxInvoiceOnboardingDialog(AppDb db, IssuerProfile? issuer = null)
    {
        _db = db;
        // Only a non-main profile becomes _sub; passing the main profile behaves like passing
        // null, so later branches use the settings-based main business.
        _sub = issuer != null && !issuer.IsMain ? issuer : null;
        Text = _sub == null
            ? "전자세금계산서 처음 설정 안내"
            : $"전자세금계산서 처음 설정 안내 — 서브 사업자 {_sub.ShortName} ({InputFormat.BusinessNumber(_sub.Key)})";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(900, 640);
        MinimumSize = new Size(820, 560);
        Font = UiHelpers.BaseFont;
        BackColor = Color.White;

        // Phone formatting is attached once here because the same text box is reused across Go
        // rebuilds.
        InputFormat.Attach(_contactTel, InputFormat.Phone);

        var steps = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 200, FlowDirection = FlowDirection.TopDown, Padding = new Padding(14, 18, 8, 8), BackColor = Color.FromArgb(248, 250, 252) };
        steps.Controls.Add(new Label { Text = "처음 한 번만 하면 됩니다", AutoSize = true, ForeColor = UiTheme.TextMuted, Margin = new Padding(0, 0, 0, 12) });
        // Five labels created blank; PaintSteps fills their text, colour and font.
        for (int i = 0; i < 5; i++)
        {
            _stepLabels[i] = new Label { AutoSize = true, Font = new Font("맑은 고딕", 10.5F), Margin = new Padding(0, 6, 0, 6) };
            steps.Controls.Add(_stepLabels[i]);
        }
        // RightToLeft flow, so the first added (close) sits at the far right, then next, then
        // previous.
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        Button close = UiHelpers.SoftButton("닫기");
        close.Click += (_, _) => Close();
        _prev.Click += (_, _) => Go(_step - 1);
        _next.Click += async (_, _) => await NextAsync();
        bottom.Controls.AddRange(new Control[] { close, _next, _prev });
        // The fill body is added before the docked bar, list and bottom row; WinForms docks from
        // the last-added control backwards, so the body gets only the space left over.
        Controls.Add(_body);
        UiHelpers.WheelScrollsPanel(_body);
        // Dock.Top — 팝빌 정보제공 동의 철회 표시는 단계와 무관한 상시 상태다.
        _consentBar.Controls.Add(_consentNotice);
        Controls.Add(_consentBar);
        Controls.Add(steps);
        Controls.Add(bottom);
        // Both the bar and its label jump to step 2, where consent can be recorded.
        _consentNotice.Click += (_, _) => Go(1);
        _consentBar.Click += (_, _) => Go(1);

        // 회사 기본정보 받기
        string S(string k) => _db.GetSetting(k, "").Trim();
        // Sub business: fields come from its profile, and step 1 counts as done if it has a
        // recorded tax-authority check or the issuing server already reports it verified.
        if (_sub != null)
        {
            _name.Text = _sub.CorpName;
            _bizNo.Text = InputFormat.BusinessNumber(_sub.Key);
            _bizNo.ReadOnly = true;
            _ceo.Text = _sub.CeoName;
            _addr.Text = _sub.Addr;
            _bizType.Text = _sub.BizType;
            _bizItem.Text = _sub.BizClass;
            _email.Text = _sub.Email;
            // An empty or unparsable stored date leaves the picker unchecked, meaning no opening
            // date.
            _openDate.Checked = DateTime.TryParse(_sub.OpenDate, out var sd);
            if (_openDate.Checked)
            {
                _openDate.Value = sd;
            }
            // Contact defaults to the representative when the profile has no contact name.
            _contact.Text = _sub.ContactName.Length > 0 ? _sub.ContactName : _sub.CeoName;
            _contactEmail.Text = _sub.Email;
            _contactTel.Text = _sub.Tel;
            _done[0] = _sub.NtsCheckedAt.Length > 0 || _sub.ServerStatus == "verified";

            // 사업자 이름표 — 이 창이 메인 사업자 것이 아니라는 점을 본문이 아니라 목록에서 본다.
            steps.Controls.Add(new Label
            {
                Text = $"🏢 {_sub.ShortName}\n{_sub.CorpName}", AutoSize = true, MaximumSize = new Size(180, 0),
                ForeColor = UiTheme.Accent, Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold),
                Margin = new Padding(0, 18, 0, 0),
            });
        }
        else
        {
            // Main business: fields come from company settings, trimmed, with empty strings for
            // missing keys.
            _name.Text = S("company.name"); _bizNo.Text = S("company.business_number"); _ceo.Text = S("company.representative");
            _addr.Text = S("company.address"); _bizType.Text = S("company.business_type"); _bizItem.Text = S("company.business_category");
            _email.Text = S("company.email");
            _openDate.Checked = DateTime.TryParse(S("company.open_date"), out var od);
            if (_openDate.Checked)
            {
                _openDate.Value = od;
            }
            _contact.Text = S("company.representative"); _contactEmail.Text = S("company.email"); _contactTel.Text = S("company.phone");
            // For the main business step 1 is done once VerifyAsync has saved a verification time.
            _done[0] = S("company.nts_verified_at").Length > 0;
        }

        // Stops certificate polling so the loop does not keep calling the server after close.
        FormClosed += (_, _) => _poll?.Cancel();
        _join.Click += async (_, _) => await JoinAsync();
        _recordConsent.Click += async (_, _) => await RecordConsentAsync();
        // Re-enables or greys the join buttons whenever the consent box changes, including when
        // WithdrawAsync clears it.
        _agree.CheckedChanged += (_, _) => PaintJoin();
        _agreeText.Click += (_, _) => _agree.Checked = !_agree.Checked;
        // Initial paint leaves both buttons disabled because _agree starts unchecked.
        PaintJoin();

        // The status refresh waits until the window is visible; until then Go(0) below shows step
        // 1 so the body is never empty.
        Shown += async (_, _) =>
        {
            await RefreshStatusAsync();
            // 첫 미완료 단계(ConsentMissing이면 2단계가 미완료)
            Go(FirstUndone());
        };
        Go(0);
    }

    /// <summary>
    /// True only when a status has loaded and reports consent missing; a null status is not treated
    /// as missing.
    /// </summary>
    private bool ConsentMissing => _pb is { ConsentMissing: true };

    /// <summary>
    /// Checks steps 0–3 in order and returns 4 when all pass. Example: done = {true, true, false,
    /// false, false} gives 2; with consent missing the same flags give 1, because index 1 then
    /// counts as unfinished.
    /// </summary>
    internal int FirstUndone() =>
        Enumerable.Range(0, 4).FirstOrDefault(i => !_done[i] || (i == 1 && ConsentMissing), 4);

    private async Task RefreshStatusAsync()
    {
        // Passing _sub (null for main) asks for the status of the business being set up.
        _pb = await TaxInvoiceIssuer.StatusAsync(_db, _sub);
        // Member is nullable; unknown membership counts as not joined in the list.
        _done[1] = _pb.Member ?? false;
        _done[2] = _done[3] = _pb.CertOk;
        _done[4] = _pb.Ready;
        PaintSteps();
    }

    /// <summary>
    /// Redraws the step list and consent bar from _step, _done and _pb; call it after any change to
    /// those.
    /// </summary>
    private void PaintSteps()
    {
        for (int i = 0; i < 5; i++)
        {
            // A joined business without a consent record gets a warning mark instead of a tick.
            bool needsConsent = i == 1 && _done[1] && ConsentMissing;
            // Mark precedence is warning, then done tick, then current dot, then empty circle.
            // Example: index 1 done but consent missing shows ⚠ even while it is the current step.
            string mark = needsConsent ? "⚠" : _done[i] ? "✔" : i == _step ? "●" : "○";
            _stepLabels[i].Text = $"{mark}  {i + 1}. {StepNames[i]}";
            // Colour precedence differs from the mark: the current step always takes the accent
            // colour, then warning amber, green for done, grey otherwise.
            _stepLabels[i].ForeColor = i == _step ? UiTheme.Accent : needsConsent ? Warn : _done[i] ? Color.FromArgb(21, 128, 61) : UiTheme.TextSecondary;
            _stepLabels[i].Font = new Font("맑은 고딕", 10.5F, i == _step ? FontStyle.Bold : FontStyle.Regular);
        }
        _consentNoticeOn = ConsentMissing; // 갱신은 여기서만 한다 — 렌더는 _consentNoticeOn을 본다
        // The notice text is updated on every paint, picking the withdrawn wording when the status
        // says withdrawn and the missing wording otherwise.
        _consentNotice.Text = "⚠ " + (_pb is { ConsentWithdrawn: true }
            ? ConsentWithdrawnNotice
            : ConsentMissingNotice);
        _consentBar.Visible = _consentNoticeOn;
    }

    /// <summary>
    /// Rebuilds the whole body for one step. Field controls are moved into the new flow, so typed
    /// values persist across steps; only the layout is new.
    /// </summary>
    private void Go(int step)
    {
        // Clamp keeps button arithmetic in range: Go(-1) shows step 0 and Go(5) shows step 4.
        _step = Math.Clamp(step, 0, 4);
        _body.Controls.Clear();
        var flow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        _body.Controls.Add(flow);
        // Local builders append to this step's flow: T adds a title, Line a wrapped paragraph, Row
        // a caption beside a control.
        void T(string t) => flow.Controls.Add(new Label { Text = t, AutoSize = true, Font = new Font("맑은 고딕", 14F, FontStyle.Bold), Margin = new Padding(0, 0, 0, 8) });
        void Line(string t, Color? color = null) => flow.Controls.Add(new Label { Text = t, AutoSize = true, MaximumSize = new Size(640, 0), ForeColor = color ?? UiTheme.TextStrong, Margin = new Padding(0, 2, 0, 6) });
        void Row(string label, Control c)
        {
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 1, 0, 1) };
            // The 110 minimum width lines captions up; the opening-date hint below uses a 110 left
            // margin to sit under the inputs.
            row.Controls.Add(new Label { Text = label, AutoSize = true, MinimumSize = new Size(110, 0), Padding = new Padding(0, 6, 0, 0) });
            row.Controls.Add(c);
            flow.Controls.Add(row);
        }

        switch (_step)
        {
            case 0:
                T("1. 사업자 확인");
                Line(_sub == null
                    ? "세금계산서는 우리 사업자 이름으로 국세청에 나갑니다. 아래 정보가 사업자등록증과 같은지 확인하고 [국세청에서 확인]을 눌러 주세요. 폐업·휴업·간이과세(세금계산서 발급 불가)도 함께 확인합니다."
                    : $"이 안내는 서브 사업자 '{_sub.ShortName}'의 설정입니다. 세금계산서가 이 사업자 이름으로 국세청에 나갑니다. 아래 정보가 그 사업자등록증과 같은지 확인하고 [국세청에서 확인]을 눌러 주세요.");
                Row("상호", _name);
                Row("사업자번호", _bizNo);
                Row("대표자", _ceo);
                Row("개업일", _openDate);
                flow.Controls.Add(new Label { Text = "개업일은 선택입니다 — 비워 두면 사업자번호만으로 휴업·폐업·과세유형을 확인합니다. 넣으면(칸 왼쪽 체크) 사업자등록증의 '개업연월일'로 국세청 등록 정보까지 대조합니다. 발행할 때는 묻지 않습니다.", AutoSize = true, MaximumSize = new Size(520, 0), ForeColor = UiTheme.TextMuted, Margin = new Padding(110, 0, 0, 4) });
                Row("주소", _addr);
                Row("업태", _bizType);
                Row("종목", _bizItem);
                Row("이메일", _email);
                // The verify button is recreated on each visit, so its handler is attached fresh
                // and never doubles.
                Button verify = UiHelpers.PrimaryButton("🔎 국세청에서 확인");
                verify.Click += async (_, _) => await VerifyAsync();
                flow.Controls.Add(verify);
                flow.Controls.Add(_verifyResult);
                break;

            case 1:
                T("2. 팝빌 연동 가입");
                // 이미 가입돼 있는데 동의 기록이 없으면(동의 도입 전에 가입한 매장)
                // 팝빌에 다시 가입시키지 않고 동의문을 보여 준 뒤 동의만 기록받는다.
                bool needsConsent = ConsentMissing;
                // Withdrawn and never-recorded consent get different wording but both lead to the
                // record-only layout below.
                if (needsConsent && _pb is { ConsentWithdrawn: true })
                {
                    Line("팝빌 정보 제공 동의를 철회한 상태입니다 — 다시 동의하려면 아래에서 동의를 기록해 주세요. 팝빌에 다시 가입하지 않고, 발행은 지금처럼 쓰실 수 있습니다.", Warn);
                }
                else if (needsConsent)
                {
                    Line("이미 팝빌 연동 가입이 되어 있지만, 바로장부 서버에 개인정보 제3자 제공 동의 기록이 없습니다(동의 제도가 생기기 전에 가입). "
                         + "아래 동의문을 읽고 '동의합니다'를 체크한 뒤 [동의 기록하기]를 눌러 주세요. 팝빌에 다시 가입하지 않고, 발행은 지금처럼 쓰실 수 있습니다.", Warn);
                }
                var consent = PopbillNotice.Consent(); // "이용 안내" 위에 동의문이 보여야 한다
                // Same consent box builder used elsewhere, at 640 wide.
                flow.Controls.Add(ConsentBox(consent, 640));
                flow.Controls.Add(new Label { Text = "이용 안내", AutoSize = true, Font = new Font("맑은 고딕", 10F, FontStyle.Bold), Margin = new Padding(0, 6, 0, 2) });
                // Price and free count fall back to fixed defaults until a status has loaded.
                Line(PopbillNotice.Full(_pb?.Price ?? 220, _pb?.Free ?? 50), UiTheme.TextSecondary);
                var links = new FlowLayoutPanel { AutoSize = true, WrapContents = true, MaximumSize = new Size(660, 0) };
                foreach (var (label, url) in new[] { ("팝빌 이용약관", "https://www.popbill.com/Policy/Agreement"), ("팝빌 개인정보처리방침", "https://www.popbill.com/Policy/Privacy") })
                {
                    var link = new LinkLabel { Text = label, AutoSize = true, Margin = new Padding(0, 2, 16, 0) };
                    // External policy pages open in the default browser through Open.
                    link.LinkClicked += (_, _) => Open(url);
                    links.Controls.Add(link);
                }
                foreach (var (label, doc) in new[] { ("바로장부 이용약관", LegalDoc.Terms), ("바로장부 개인정보 처리방침", LegalDoc.Privacy) })
                {
                    var link = new LinkLabel { Text = label, AutoSize = true, Margin = new Padding(0, 2, 16, 0) };
                    // App legal documents open in-app, each scrolled to a section given as a
                    // string.
                    link.LinkClicked += (_, _) => LegalDocForm.Open(this, doc, doc == LegalDoc.Privacy ? "제6조" : "제11조");
                    links.Controls.Add(link);
                }
                flow.Controls.Add(links);
                // Contact fields are needed only for a new join; record-only mode hides them.
                if (!needsConsent)
                {
                    Row("담당자", _contact);
                    Row("알림 이메일", _contactEmail);
                    Row("연락처", _contactTel);
                }
                var agreeRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
                agreeRow.Controls.Add(_agreeText);
                agreeRow.Controls.Add(_agree);
                flow.Controls.Add(agreeRow);
                // 동의문에 적힌 시행일·버전 — 보이지 않는 기록이 아니라 보이는 근거로 남긴다.
                if (consent.VersionLine.Length > 0)
                {
                    flow.Controls.Add(new Label { Text = consent.VersionLine, AutoSize = true, ForeColor = UiTheme.TextMuted, Margin = new Padding(18, 0, 0, 6) });
                }
                var joinRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
                // Record-only mode shows just the record button; otherwise the join button plus a
                // withdraw link.
                if (needsConsent)
                {
                    joinRow.Controls.Add(_recordConsent);
                }
                else
                {
                    joinRow.Controls.Add(_join);
                    var withdraw = new LinkLabel { Text = "동의 철회", AutoSize = true, Margin = new Padding(16, 12, 0, 0), LinkColor = UiTheme.TextMuted };
                    withdraw.LinkClicked += async (_, _) => await WithdrawAsync();
                    joinRow.Controls.Add(withdraw);
                }
                flow.Controls.Add(joinRow);
                // Already joined with consent: put the success text in the shared result label;
                // otherwise whatever the label last held stays.
                if (_done[1] && !needsConsent)
                {
                    _joinResult.Text = "✔ 이미 팝빌 연동 가입이 되어 있습니다. [다음]을 눌러 주세요."; _joinResult.ForeColor = Color.FromArgb(21, 128, 61);
                }
                flow.Controls.Add(_joinResult);
                break;

            case 2:
                T("3. 공동인증서 준비");
                // 쓸 수 있는 인증서와 안 되는 인증서를 함께 안내한다.
                Line("전자세금계산서는 우리 사업자의 공동인증서로 서명해서 발행합니다. 팝빌에 한 번만 등록해 두면 됩니다.");
                Line("✔ 쓸 수 있는 인증서\n   · 은행에서 받는 '전자세금계산서용' 인증서(연 4,400원 안팎, 기업뱅킹 필요) — 가장 흔함\n   · 사업자 '범용' 공동인증서\n   · 팝빌 공동인증서(cert.popbill.com, 비대면 발급 가능)", Color.FromArgb(21, 128, 61));
                Line("✖ 안 되는 것\n   · 개인 금융거래용(은행 이체용) 인증서, 다른 기관의 특수목적 인증서\n   · 홈택스 보안카드·손택스 생체인증(홈택스 전용)", UiTheme.Danger);
                Line("인증서가 없으면 거래 은행 기업뱅킹에서 '전자세금계산서용'을 받거나, 아래 팝빌 인증서 안내를 여세요. 인증서가 이 PC(또는 USB)에 있어야 다음 단계에서 등록할 수 있습니다.");
                Button guide = UiHelpers.SoftButton("팝빌 공동인증서 발급 안내 열기");
                guide.Click += (_, _) => Open("https://cert.popbill.com/");
                flow.Controls.Add(guide);
                break;

            case 3:
                T("4. 인증서 등록");
                // 가입 전에는 팝빌 인증서 화면을 띄울 수 없다
                if (NotJoined)
                {
                    // Shown only when the status explicitly says not a member; the open button
                    // below stays available and OpenCertAsync repeats the check.
                    Line("✖ 아직 '2. 팝빌 연동 가입'을 하지 않았습니다 — 가입해야 인증서를 등록할 수 있습니다. 아래 단추로 돌아가 [팝빌 연동 가입하기]를 먼저 눌러 주세요.", UiTheme.Danger);
                    Button toJoin = UiHelpers.OutlineButton("◀ 2. 팝빌 연동 가입으로");
                    toJoin.Click += (_, _) => Go(1);
                    flow.Controls.Add(toJoin);
                }
                Line("[인증서 등록 창 열기]를 누르면 팝빌 화면이 브라우저로 열립니다. 인증서를 고르고 비밀번호를 넣으면 끝입니다. 등록되면 이 창이 저절로 알아챕니다(최대 5분).");
                // 팝빌 인증서 등록 창은 localhost 통신이 필요하다 — 브라우저의
                // '로컬 네트워크 액세스' 허용이 없으면 인증서가 보이지 않으므로 창 열기 단계에 안내.
                Line("⚠ 팝빌 화면이 열린 뒤 Chrome·Edge가 '로컬 네트워크 액세스' 허용을 물으면 [허용]을 눌러 주세요(인증서 프로그램이 동작하려면 필요).\n   팝빌 화면이 열리기 전에 막히면 이 설정과는 상관없습니다 — 위 안내(연동 가입)나 아래 메시지를 봐 주세요.", Color.FromArgb(180, 83, 9));
                Button open = UiHelpers.PrimaryButton("🔐 인증서 등록 창 열기");
                open.Click += async (_, _) => await OpenCertAsync();
                flow.Controls.Add(open);
                // A registered certificate replaces any earlier result text with its issuer and
                // expiry.
                if (_pb is { CertOk: true })
                {
                    _certResult.Text = "✔ 등록되어 있습니다: " + _pb.CertIssuer + " · 만료 " + _pb.CertExpire;
                    _certResult.ForeColor = Color.FromArgb(21, 128, 61);
                }
                flow.Controls.Add(_certResult);
                break;

            default:
                T("5. 완료");
                // Ready decides the text; when not ready, the server message, if any, is appended.
                Line(_pb is { Ready: true }
                    ? (_sub == null
                    ? "✔ 전자세금계산서를 발행할 준비가 끝났습니다.\n매출원장에서 거래를 체크하고 [🧾 세금계산서]를 누르면 월합계로 발행됩니다."
                    : $"✔ 서브 사업자 '{_sub.ShortName}'로 전자세금계산서를 발행할 준비가 끝났습니다.\n발행 창의 '발행 사업자'에서 이 사업자를 고르거나, 세금계산서 화면에서 이 사업자를 선택한 뒤 지난 발행분을 [복사 발행]하세요.")
                    : "아직 끝나지 않은 단계가 있습니다 — 왼쪽 목록에서 ○ 표시를 확인해 주세요.\n" + _pb?.Message);
                // Warns when a registered certificate expires within 45 days, including already
                // expired ones. Example: today plus 30 days gives 30 ≤ 45, so the warning shows;
                // an unparsable date shows nothing.
                if (_pb is { CertOk: true } && DateTime.TryParse(_pb.CertExpire, out var exp) && (exp - DateTime.Today).TotalDays <= 45)
                {
                    Line($"⚠ 공동인증서가 {exp:yyyy-MM-dd}에 만료됩니다 — 만료 전에 새 인증서를 받아 다시 등록해 주세요.", UiTheme.Danger);
                }
                break;
        }

        // Previous is disabled on the first step; on the last step Next becomes the finish button
        // handled in NextAsync.
        _prev.Enabled = _step > 0;
        _next.Text = _step >= 4 ? "마침" : "다음 ▶";
        PaintSteps();
    }

    /// <summary>
    /// Both join buttons mirror the consent box; only the one placed in the body is visible.
    /// </summary>
    private void PaintJoin()
    {
        foreach (var button in new[] { _join, _recordConsent })
        {
            button.Enabled = _agree.Checked;
            button.BackColor = button.Enabled ? UiTheme.Accent : Color.FromArgb(229, 231, 235);
            button.ForeColor = button.Enabled ? Color.White : Color.FromArgb(156, 163, 175);
        }
    }

    /// <summary>
    /// UseShellExecute is needed on .NET to hand a URL to the default browser.
    /// </summary>
    private static void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// Advances one step, doing the current step's own work first.
    /// </summary>
    private async Task NextAsync()
    {
        // Last step: close with OK.
        if (_step >= 4)
        {
            DialogResult = DialogResult.OK;
            Close();
            return;
        }
        // Leaving step 1 saves the fields even if verification was never run.
        if (_step == 0)
        {
            SaveCompany();
        }
        // 동의 기록만 빠진 경우(ConsentMissing)에는 가입을 다시 하지 않는다.
        if (_step == 1 && !_done[1] && !ConsentMissing)
        {
            // Next can perform the join itself, but only after consent is checked; otherwise it
            // explains, scrolls to and focuses the box.
            if (!_agree.Checked)
            {
                Popup("동의문을 읽고 '동의합니다'를 체크해 주세요.\n체크하면 [다음]이 팝빌 연동 가입까지 해 드립니다.\n\n(가입해야 인증서를 등록하고 세금계산서를 발행할 수 있습니다)");
                _body.ScrollControlIntoView(_agree);
                _agree.Focus();
                return;
            }
            await JoinAsync();
            // An exception in JoinAsync leaves _done[1] false: stay on the step with its result
            // visible.
            if (!_done[1])
            {
                _body.ScrollControlIntoView(_joinResult);
                return;
            }
        }
        // Status is refreshed before moving so the next step sees server state; in the
        // consent-missing case this path neither joins nor records, it just moves on.
        await RefreshStatusAsync();
        Go(_step + 1);
    }

    /// <summary>
    /// Writes the step-1 fields back. A sub business is copied with the new values and upserted;
    /// its business number is not written because it comes from the read-only key.
    /// </summary>
    private void SaveCompany()
    {
        if (_sub != null)
        {
            _sub = _sub with
            {
                CorpName = _name.Text.Trim(),
                CeoName = _ceo.Text.Trim(),
                OpenDate = _openDate.Checked ? _openDate.Value.ToString("yyyy-MM-dd") : "",
                Addr = _addr.Text.Trim(),
                BizType = _bizType.Text.Trim(),
                BizClass = _bizItem.Text.Trim(),
                Email = _email.Text.Trim(),
                ContactName = _contact.Text.Trim(),
                Tel = _contactTel.Text.Trim(),
            };
            IssuerProfiles.Upsert(_db, _sub);
            return;
        }
        _db.SaveSetting("company.name", _name.Text.Trim());
        // Business number is reduced to digits and reformatted, so differently typed numbers are
        // stored the same way.
        _db.SaveSetting("company.business_number", InputFormat.BusinessNumber(TaxInvoiceRules.Digits(_bizNo.Text)));
        _db.SaveSetting("company.representative", _ceo.Text.Trim());
        _db.SaveSetting("company.open_date", _openDate.Checked ? _openDate.Value.ToString("yyyy-MM-dd") : "");
        _db.SaveSetting("company.address", _addr.Text.Trim());
        _db.SaveSetting("company.business_type", _bizType.Text.Trim());
        _db.SaveSetting("company.business_category", _bizItem.Text.Trim());
        _db.SaveSetting("company.email", _email.Text.Trim());
    }

    /// <summary>
    /// Turns a full check into text and a bad flag. Invalid gives ✖; valid with no status gives ✔
    /// on format only. Example: valid, CanTaxInvoice false, CanInvoice true gives the info plus a ⚠
    /// note, not bad; with CanInvoice also false it gives a ✖ note, bad.
    /// </summary>
    internal static (string Text, bool Bad) Describe(bool valid, string message, BizStatus? s)
    {
        if (!valid)
        {
            return ("✖ " + message, true);
        }
        if (s is null)
        {
            return ("✔ " + message, false); // 서버 다운 등 — 형식만 통과
        }
        string info = "✔ 국세청 확인 완료 — " + s.State + " · " + s.TaxType;
        if (s.CanTaxInvoice)
        {
            return (info, false);
        }
        return s.CanInvoice ? (info + "\n⚠ " + s.Note, false) : (info + "\n✖ " + s.Note, true);
    }

    // 개업일 없이 상태조회만 한 결과
    internal static (string Text, bool Bad) DescribeStatusOnly(BizStatus? s)
    {
        // Status-only result: a missing or unregistered entry is bad, any state code other than
        // "01" is bad with the suspended/closed message, and an active business that cannot issue
        // tax invoices is only warned, not bad.
        if (s is null || !s.Registered)
        {
            return ("✖ 국세청에 등록되지 않은 사업자번호입니다 — 번호를 다시 확인해 주세요.", true);
        }
        string info = "✔ 국세청 상태: " + s.State + (s.TaxType.Length > 0 ? " · " + s.TaxType : "")
                      + " (개업일을 넣으면 사업자등록증 대조까지 합니다 — 선택)";
        if (s.StateCode != "01")
        {
            return ("✖ 국세청 상태: " + s.State + " — 휴업·폐업 중에는 세금계산서를 발행할 수 없습니다.", true);
        }
        if (s.CanTaxInvoice)
        {
            return (info, false);
        }
        return (info + "\n⚠ " + s.Note, false);
    }

    /// <summary>
    /// Saves fields, then checks the business: without an opening date by status lookup, with one
    /// by full validation. Success marks step 1 done and, for the main business, stores the tax
    /// type code.
    /// </summary>
    private async Task VerifyAsync()
    {
        // Save first so the profile being verified and later upserted carries the current field
        // values.
        SaveCompany();
        // Local format check: an invalid number or empty representative stops before any server
        // call.
        if (!TaxInvoiceRules.IsValidBizNo(_bizNo.Text) || _ceo.Text.Trim().Length == 0)
        {
            ShowResult(_verifyResult, "✖ 사업자번호와 대표자를 먼저 바르게 넣어 주세요.", bad: true);
            return;
        }
        try
        {
            // ① 개업일을 안 넣었으면 상태조회로 간단히 확인
            if (!_openDate.Checked)
            {
                var statuses = await BizCheckClient.StatusAsync(_db, new[] { _bizNo.Text });
                // One number is sent, so the first entry is its result; an empty reply gives null,
                // which DescribeStatusOnly reports as unregistered.
                var st = statuses.FirstOrDefault();
                var (text, bad) = DescribeStatusOnly(st);
                ShowResult(_verifyResult, text, bad);

                // 메인 사업자면 국세청이 돌려준 과세유형 코드를 저장한다.
                if (st is not null && _sub == null)
                {
                    _db.SaveSetting("company.tax_type_cd", st.TaxTypeCode ?? "");
                }

                // Done only if a status came back and was not bad; no verification timestamp is
                // saved on this path.
                _done[0] = st is not null && !bad;
                PaintSteps();
                return;
            }

            var (valid, message, status) = await BizCheckClient.ValidateAsync(_db, _bizNo.Text, _openDate.Value, _ceo.Text);
            var (validBizText, validBizBad) = Describe(valid, message, status);
            ShowResult(_verifyResult, validBizText, validBizBad);
            // Sub business: record the check time and tax type on the profile, keeping the old
            // type when none came back.
            if (valid && _sub != null)
            {
                _sub = _sub with { NtsCheckedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), TaxTypeCd = status?.TaxTypeCode ?? _sub.TaxTypeCd };
                IssuerProfiles.Upsert(_db, _sub);
                // 국세청 확인을 마친 서브 사업자는 발행 서버에 등록을 요청한다.
                if (_sub.ServerStatus != "verified" && !validBizBad)
                {
                    // Server registration status replaces the stored one only when non-empty.
                    SubIssuerClient.AddResult addOutcome = await SubIssuerClient.AddAsync(_db, _sub);
                    _sub = _sub with { ServerStatus = addOutcome.Status.Length > 0 ? addOutcome.Status : _sub.ServerStatus };
                    IssuerProfiles.Upsert(_db, _sub);
                    // The verification text is extended with the server status line.
                    ShowResult(_verifyResult, validBizText + "\n" + SubIssuerEditForm.StatusLine(_sub, addOutcome.Message), validBizBad);
                }
                _done[0] = !validBizBad; // 국세청 유효 응답을 받으면 해당 사업자 설정은 끝난 것으로 표시
                PaintSteps();
            }
            else if (valid)
            {
                // Main business: this timestamp is what marks step 1 done when the dialog is
                // opened again.
                _db.SaveSetting("company.nts_verified_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                _db.SaveSetting("company.tax_type_cd", status?.TaxTypeCode ?? ""); // 메인 사업자 분기
                _done[0] = !validBizBad;
                PaintSteps();
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // 서버에 국세청 조회가 아직 준비되지 않았으면 통과시킨다.
            ShowResult(_verifyResult, ex.Message.Contains("준비 중")
                ? "ℹ 국세청 확인은 아직 준비 중입니다 — 사업자등록증과 같은지 눈으로 확인하고 [다음]으로 넘어가셔도 됩니다."
                : "✖ 확인하지 못했습니다: " + ex.Message, bad: false);
        }
    }

    /// <summary>
    /// Sub business profile being set up, or null for the main business; replaced by new copies as
    /// verification and saving update it.
    /// </summary>
    private IssuerProfile? _sub;

    /// <summary>
    /// Joins through the server with the contact data and the consent flag.
    /// </summary>
    private async Task JoinAsync()
    {
        if (!_agree.Checked)
        {
            ShowResult(_joinResult, "✖ 위 동의문을 읽고 개인정보 제3자 제공 동의를 체크해 주세요.", bad: true);
            return;
        }
        // Only checks for an '@'; anything further is left to the server.
        if (!_contactEmail.Text.Contains('@'))
        {
            ShowResult(_joinResult, "✖ 알림을 받을 이메일을 넣어 주세요.", bad: true);
            return;
        }
        try
        {
            var result = await TaxInvoiceIssuer.JoinAsync(_db, _contact.Text.Trim(), _contactEmail.Text.Trim(), _contactTel.Text.Trim(), _sub, _agree.Checked);
            var (text, bad) = TaxInvoiceIssuer.JoinResultText(result);
            // A bad outcome is shown in amber, not red, because the call itself completed.
            if (bad)
            {
                ShowWarn(_joinResult, text);
            }
            else
            {
                ShowResult(_joinResult, text, false);
            }
            // Any completed call marks step 2 done whatever the text said; only an exception
            // leaves it unfinished.
            _done[1] = true;
            if (_pb is not null)
            {
                // Local status is updated without a refresh; ConsentRecorded can be raised here
                // but never cleared.
                _pb = _pb with { Member = true, ConsentRecorded = result.ConsentRecorded ? true : _pb.ConsentRecorded };
            }
            PaintSteps();
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            ShowResult(_joinResult, "✖ 가입하지 못했습니다: " + TaxInvoiceIssuer.Friendly(ex.Message), bad: true);
        }
    }

    // 이미 팝빌 연동 가입이 되어 있지만 동의 기록이 없을 때 — 팝빌 쪽에 새로 가입하지 않고
    // 서버에 동의 기록만 남긴다.
    private async Task RecordConsentAsync()
    {
        if (!_agree.Checked)
        {
            ShowResult(_joinResult, "✖ 위 동의문을 읽고 '동의합니다'를 체크해 주세요.", bad: true);
            return;
        }
        // Disabled during the call to block double submission; PaintJoin in finally restores it
        // from the check box.
        _recordConsent.Enabled = false;
        try
        {
            // A false reply means the server did not record consent; nothing is logged and the
            // view stays as is.
            if (!await TaxInvoiceIssuer.RecordConsentAsync(_db, _sub))
            {
                // 서버가 동의 기록을 남기지 못함
                ShowWarn(_joinResult, "⚠ 서버가 동의 기록을 남기지 못했습니다 — 서버 업데이트 뒤 다시 기록해 주세요. 발행은 지금처럼 쓰실 수 있습니다.");
                return;
            }
            // Activity log entry, tagged with the sub business name when there is one.
            _db.LogActivity("세금계산서", "팝빌 동의 기록", "팝빌 연동 가입 제3자 제공 동의 기록(이미 가입한 매장, 동의문 2026-10 v1)" + (_sub is null ? "" : "(서브 사업자 " + _sub.ShortName + ")"), "", 0, null);
            await RefreshStatusAsync();
            // The form may have closed while awaiting; stop before touching controls.
            if (IsDisposed)
            {
                return; // 기다리는 사이 창이 닫혔으면 그만둔다
            }
            if (_pb is { ConsentMissing: true })
            {
                _pb = _pb with { ConsentRecorded = true }; // 방금 기록한 동의를 화면에 바로 반영
            }
            // Rebuild step 2 first, then write the message, so the rebuild's own already-joined
            // text cannot replace it.
            Go(1);
            ShowResult(_joinResult, "✔ 동의를 기록했습니다. [다음]을 눌러 주세요.", bad: false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            ShowResult(_joinResult, "✖ " + TaxInvoiceIssuer.ConsentRecordError(ex.Message), bad: true);
        }
        finally
        {
            if (!IsDisposed)
            {
                PaintJoin();
            }
        }
    }

    // 동의 철회는 확인창으로 한 번 더 묻는다. 철회는 새 연동 가입 신청만 막고, 이미 가입된 서비스와는 무관함을 고지한다.
    private async Task WithdrawAsync()
    {
        // Names the sub business in the confirmation when one is being set up.
        string who = _sub is null ? "" : $"\n(서브 사업자 '{_sub.ShortName}'의 동의)";
        // Default button is the second (No), so pressing Enter does not withdraw.
        if (MessageBox.Show(this, $"팝빌 연동 가입을 위한 개인정보 제3자 제공(주식회사 링크허브) 동의를 철회할까요?{who}\n\n{WithdrawConfirmText}", "동의 철회", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }
        try
        {
            string msg = await TaxInvoiceIssuer.WithdrawConsentAsync(_db, _sub);
            // Clearing the box also runs PaintJoin through CheckedChanged.
            _agree.Checked = false;
            // 서버 왕복 없이 화면을 바로 '철회' 상태로 바꾼다.
            if (_pb is not null && !IsDisposed)
            {
                // Local status flips to withdrawn so PaintSteps and the rebuilt current step
                // reflect it without another server call.
                _pb = _pb with { ConsentRecorded = false, ConsentWithdrawn = true };
                PaintSteps();
                Go(_step);
            }
            // Message is written after the repaint so the rebuilt step keeps it.
            ShowResult(_joinResult, "✔ " + msg, bad: false);
            _db.LogActivity("세금계산서", "팝빌 동의 철회", "팝빌 연동 가입 제3자 제공 동의 철회" + (_sub is null ? "" : $"(서브 사업자 {_sub.ShortName})"), "", 0, null);
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            ShowResult(_joinResult, "✖ " + TaxInvoiceIssuer.ConsentWithdrawError(ex.Message), bad: true);
        }
    }

    /// <summary>
    /// 동의문 본문 상자 — RTF로 렌더하고 내용 높이에 맞춰 키운다.
    /// 가입 창·발행 창이 이것 하나만 쓴다.
    /// </summary>
    /// <param name="consent">표시할 동의문.</param>
    /// <param name="keyLine">강조할 키 문구 판정. null이면 PopbillNotice.IsKeyLine.</param>
    /// <param name="maxHeight">렌더 높이 상한.</param>
    internal static RichTextBox ConsentBox(PopbillNotice.ConsentParts consent, int width = 640, Func<string, bool>? keyLine = null, int maxHeight = 1200)
    {
        // Starts at 360 high; the resize handler below replaces that once the content is measured.
        var box = new NoCaretRichTextBox
        {
            ReadOnly = true, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White, ScrollBars = RichTextBoxScrollBars.None,
            Width = width, Height = 360, DetectUrls = true, WordWrap = true, TabStop = false,
            Margin = new Padding(0, 2, 0, 6), Font = new Font("맑은 고딕", 9.5F),
        };
        // Height follows content plus 14, clamped to 120..maxHeight. Example: content 80 gives 94,
        // raised to 120; 500 gives 514; 2000 gives 1200 by default.
        box.ContentsResized += (_, e) => box.Height = Math.Clamp(e.NewRectangle.Height + 14, 120, maxHeight);
        box.Rtf = ConsentRtf(consent, keyLine);
        // 부모가 정해져 폭이 확정된 뒤에 높이를 다시 계산하게 한다.
        box.ParentChanged += (_, _) => RequestResize(box);
        // Visibility changes also re-measure, since a hidden box may have been laid out at another
        // width.
        box.VisibleChanged += (_, _) => RequestResize(box);
        // Only https links are opened; other detected link text is ignored.
        box.LinkClicked += (_, e) =>
        {
            if (e.LinkText is { } url && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                Open(url);
            }
        };
        return box;
    }
    /// <summary>
    /// Win32 SendMessage, used only to ask the rich text box to report its content size again.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Asks the box to raise ContentsResized; skipped before the handle exists or after disposal.
    /// </summary>
    private static void RequestResize(RichTextBox box)
    {
        if (box.IsHandleCreated && !box.IsDisposed)
        {
            SendMessage(box.Handle, /*EM_REQUESTRESIZE*/ 1089, IntPtr.Zero, IntPtr.Zero);
        }
    }

    /// <summary>RichTextBox용 RTF 본문(등록 창·발행 창 표시 통일). 단락 추출(ConsentParts.Lines)과 1:1 대응.</summary>
    /// <param name="keyLine">키 문구 판정. null=PopbillNotice.IsKeyLine.</param>
    internal static string ConsentRtf(PopbillNotice.ConsentParts consent, Func<string, bool>? keyLine = null)
    {
        // A null predicate means the default key-line test.
        keyLine ??= PopbillNotice.IsKeyLine;
        var rtf = new System.Text.StringBuilder();
        // RTF header with the Korean code page 949 and a Hangul-charset font so the text renders
        // in the set face.
        rtf.Append(@"{\rtf1\ansi\ansicpg949\deff0\uc1{\fonttbl{\f0\fnil\fcharset129 Malgun Gothic;}}");
        // Colour table: entry 0 is automatic, and cf1, cf2, highlight3 and cf4 below index entries
        // 1–4.
        rtf.Append(@"{\colortbl;\red30\green41\blue59;\red30\green58\blue138;\red254\green243\blue199;\red100\green116\blue139;}").Append('\n');
        // 제목
        rtf.Append(@"\pard\plain\f0\li100\ri100\sb80\sa120\fs23\cf1\b ").Append(LegalMarkdown.Escape(consent.Title)).Append(@"\b0\par").Append('\n');
        // Each line becomes one paragraph; font sizes are in half-points, so fs23 is 11.5 pt.
        foreach (string line in consent.Lines)
        {
            // Empty line becomes a 4-point spacer paragraph instead of a full blank line.
            if (line.Length == 0)
            {
                rtf.Append(@"\pard\plain\f0\fs8\par").Append('\n');
                continue;
            }
            string trimmed = line.Trim();
            // The key test runs on the trimmed text and wins over indentation: bold, colour 2,
            // highlighted.
            if (keyLine(trimmed))
            {
                rtf.Append(@"\pard\plain\f0\li100\ri100\sb40\sa60\fs23\cf2\b\highlight3 ").Append(LegalMarkdown.Escape(trimmed)).Append(@"\highlight0\b0\par").Append('\n');
            }
            else if (line.StartsWith("  ", StringComparison.Ordinal))
            {
                // Lines beginning with two spaces, tested before trimming, become indented smaller
                // sub-items.
                rtf.Append(@"\pard\plain\f0\li420\ri100\sa30\fs18\cf4 ").Append(LegalMarkdown.Escape(trimmed)).Append(@"\par").Append('\n');
            }
            else
            {
                // Ordinary body paragraph with fixed line spacing.
                rtf.Append(@"\pard\plain\f0\li100\ri100\sa50\sl280\slmult1\fs19\cf1 ").Append(LegalMarkdown.Escape(trimmed)).Append(@"\par").Append('\n');
            }
        }
        // Closes the group opened by the header.
        rtf.Append('}');
        return rtf.ToString();
    }

    /// <summary>
    /// True only when a status says Member is false; a null status or unknown membership does not
    /// block.
    /// </summary>
    private bool NotJoined => _pb is { Member: false };

    /// <summary>
    /// Opens the registration page, then polls for up to five minutes until the certificate shows
    /// up.
    /// </summary>
    private async Task OpenCertAsync()
    {
        if (NotJoined)
        {
            ShowResult(_certResult, "✖ 아직 팝빌 연동 가입을 하지 않았습니다 — 왼쪽 '2. 팝빌 연동 가입'에서 [팝빌 연동 가입하기]를 먼저 해 주세요(가입해야 인증서를 등록할 수 있습니다).", bad: true);
            return;
        }
        try
        {
            // The server supplies the page URL for this business.
            Open(await TaxInvoiceIssuer.CertUrlAsync(_db, _sub));
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            string friendly = TaxInvoiceIssuer.Friendly(ex.Message);
            // The not-joined wording is matched in the friendly message to show the same hint as
            // the guard above.
            ShowResult(_certResult, friendly.Contains("연동 가입이 아직", StringComparison.Ordinal)
                ? "✖ 아직 팝빌 연동 가입을 하지 않았습니다 — 왼쪽 '2. 팝빌 연동 가입'에서 [팝빌 연동 가입하기]를 먼저 해 주세요(가입해야 인증서를 등록할 수 있습니다)."
                : "✖ 인증서 등록 창을 열지 못했습니다: " + friendly, bad: true);
            return;
        }
        // Starting again cancels an earlier poll, so one loop runs at a time.
        _poll?.Cancel();
        _poll = new CancellationTokenSource();
        CancellationToken token = _poll.Token;
        ShowResult(_certResult, "⏳ 팝빌 화면에서 인증서를 등록해 주세요 — 등록되면 여기서 알려 드립니다…", bad: false);
        // Five-minute deadline with 4-second waits: at most about 75 status checks.
        var until = DateTime.Now.AddMinutes(5);
        while (!token.IsCancellationRequested && DateTime.Now < until)
        {
            try
            {
                // Cancelling the token, by a new poll or form close, ends the wait with
                // TaskCanceledException.
                await Task.Delay(4000, token);
            }
            catch (TaskCanceledException)
            {
                return; // 창이 닫혀 기다림이 취소됨
            }
            var pb = await TaxInvoiceIssuer.StatusAsync(_db, _sub);
            // The form may close during the request; stop without touching controls.
            if (IsDisposed)
            {
                return;
            }
            // First success stores the status, marks both certificate steps done and ends polling.
            if (pb.CertOk)
            {
                _pb = pb;
                _done[2] = _done[3] = true;
                ShowResult(_certResult, $"✔ 등록 완료: {pb.CertIssuer} · 만료 {pb.CertExpire}. [다음]을 눌러 주세요.", bad: false);
                PaintSteps();
                return;
            }
        }
        // Timeout message only when time ran out rather than the loop being cancelled.
        if (!IsDisposed && !token.IsCancellationRequested)
        {
            ShowResult(_certResult, "ℹ 아직 등록이 확인되지 않았습니다. 등록을 마쳤으면 [다음]을 누르거나, 창을 다시 열어 주세요.", bad: false);
        }
    }

    /// <summary>
    /// Red for bad; otherwise green for text starting with ✔ and the normal text colour for
    /// anything else, such as ℹ or ⏳ messages.
    /// </summary>
    private static void ShowResult(Label label, string text, bool bad)
    {
        label.Text = text;
        label.ForeColor = bad ? UiTheme.Danger : text.StartsWith("✔", StringComparison.Ordinal) ? Color.FromArgb(21, 128, 61) : UiTheme.TextStrong;
    }

    // 경고(⚠ 노란색) — bad=true(빨강)의 ShowResult로는 결과를 "문제"로 보여 중립 안내 취지가 왜곡됨.
    private static void ShowWarn(Label label, string text)
    {
        label.Text = text;
        label.ForeColor = Warn;
    }

    // ---- 시험 훅 ----

    internal static List<string>? PopupsForTest;

    internal int StepForTest => _step;

    internal Task NextForTest() => NextAsync();

    internal void SetContactEmailForTest(string email) => _contactEmail.Text = email;

    /// <summary>
    /// With a capture list set, messages are recorded instead of shown in a modal box, so Next can
    /// be driven without user input.
    /// </summary>
    private void Popup(string text)
    {
        if (PopupsForTest != null)
        {
            PopupsForTest.Add(text);
            return;
        }
        _ = MessageBox.Show(
            this,
            text,
            "팝빌 연동 가입",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    internal Task OpenCertForTest() => OpenCertAsync();
    internal string CertResultForTest => _certResult.Text;

    /// <summary>
    /// Labels first, then buttons, each in Descendants order.
    /// </summary>
    internal IReadOnlyList<string> BodyTextsForTest
    {
        get
        {
            var list = new List<string>();
            list.AddRange(Descendants(_body).OfType<Label>().Select(l => l.Text));
            list.AddRange(Descendants(_body).OfType<Button>().Select(b => b.Text));
            return list;
        }
    }
    internal void GoForTest(int step) => Go(step);

    /// <summary>테스트가 상태를 직접 끼운다.</summary>
    internal void SetStatusForTest(TaxInvoiceIssuer.PbStatus pb, bool verified)
    {
        // Mirrors RefreshStatusAsync without a server call, taking step 1 from the argument.
        _pb = pb;
        _done[0] = verified;
        _done[1] = pb.Member ?? false;
        _done[2] = _done[3] = pb.CertOk;
        _done[4] = pb.Ready;
        PaintSteps();
    }
    internal bool JoinEnabledForTest => _join.Enabled;
    internal void AgreeForTest(bool on) => _agree.Checked = on;
    internal int LinkCountForTest => Descendants(_body).OfType<LinkLabel>().Count();
    internal IReadOnlyList<string> LinkTextsForTest => Descendants(_body).OfType<LinkLabel>().Select(l => l.Text).ToList();
    internal bool AgreeCheckedForTest => _agree.Checked;
    internal void ScrollBodyForTest(int y) => _body.AutoScrollPosition = new Point(0, y);
    /// <summary>
    /// AutoScrollPosition reads back negative, so it is negated into a positive offset.
    /// </summary>
    internal int BodyScrollForTest => -_body.AutoScrollPosition.Y;
    /// <summary>
    /// Sends one wheel notch down (delta −120) to the consent box, or the first label if none,
    /// through the protected OnMouseWheel, to exercise the body's wheel scrolling.
    /// </summary>
    internal void WheelOnTextForTest()
    {
        Control target = Descendants(_body).OfType<RichTextBox>().FirstOrDefault() as Control
                         ?? (Control)Descendants(_body).OfType<Label>().First();
        Type type = typeof(Control);
        MethodInfo? wheel = type.GetMethod("OnMouseWheel", BindingFlags.NonPublic | BindingFlags.Instance);
        wheel!.Invoke(target, new object?[] { new HandledMouseEventArgs(MouseButtons.None, 0, 10, 10, -120) });
    }

    internal string AgreeTextForTest => _agreeText.Text;
    internal Label AgreeLabelForTest => _agreeText;
    internal CheckBox AgreeBoxForTest => _agree;
    internal bool JoinShownForTest => Descendants(_body).Contains(_join);
    internal bool RecordConsentShownForTest => Descendants(_body).Contains(_recordConsent);
    internal bool RecordConsentEnabledForTest => _recordConsent.Enabled;
    internal bool ContactShownForTest => Descendants(_body).Contains(_contact);
    /// <summary>
    /// Reports the flag from the last PaintSteps, not the bar's Visible property.
    /// </summary>
    internal (bool Visible, string Text) ConsentNoticeForTest => (_consentNoticeOn, _consentNotice.Text);
    internal RichTextBox? ConsentBoxForTest => Descendants(_body).OfType<RichTextBox>().FirstOrDefault();
    internal string StepLabelsForTest => string.Join("|", _stepLabels.Select(l => l.Text));
    internal string BodyTextForTest => string.Join("\n", Descendants(_body).Where(c => c is Label or RichTextBox).Select(c => c.Text));
    internal (string 상호, string 사업자번호, bool 사업자번호잠김, string 대표자) FieldsForTest =>
        (_name.Text, _bizNo.Text, _bizNo.ReadOnly, _ceo.Text);
    internal void SaveFieldsForTest(string name) { _name.Text = name; SaveCompany(); }

    /// <summary>
    /// Depth-first walk: each control followed by its own descendants.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control c) =>
        c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Descendants(x)));
}
