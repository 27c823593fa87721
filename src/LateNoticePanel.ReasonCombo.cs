/*
 * Shows a warning panel at the bottom of the issue screen when sales documents are past their
 * issuance deadline, and collects a delay reason and acknowledgements. Evaluate assesses each
 * document with TaxInvoiceRules.Assess, using the issuer profile passed to UseIssuer, which should
 * be set first. It keeps the most severe result and decides whether the panel and the second
 * acknowledgement are shown. ForceLate sets a flag before evaluating, so the panel appears even
 * when no document is locally late. The panel raises Changed on every input change and at the end
 * of each Evaluate, and the host then reads NeedsAck, Ready, ReasonText, Payload and RemarkLine.
 */
namespace JalvaTec;

/// <summary>발급기한 경과(지연발행) 고지·사유·가산세추정 컴포넌트 — 발행 화면 맨 아래에 놓는다</summary>
internal sealed class LateNoticePanel : UserControl
{
	public const string Disclaimer = "이 안내와 금액은 참고용입니다. 실제 가산세와 신고는 세무사와 꼭 확인하세요.";
	/// <summary>
	/// The last entry, "직접 입력", is matched by its text in ReasonText, and FillForTest selects
	/// reasons by their index, so changing the order or wording changes both.
	/// </summary>
	public static readonly string[] Reasons = {
		"거래처 사업자정보·이메일 확인 지연", "거래 금액·단가 정산(확정) 지연", "거래처 요청으로 발급 보류",
		"반품·클레임 정산 후 발급", "담당자 누락·착오", "공동인증서 만료·갱신 지연", "발행 시스템 장애", "직접 입력"};

	readonly Label _title, _body;
	readonly ComboBox _reason;
	readonly TextBox _detail;
	readonly CheckBox _remark, _ack, _ack2;
	readonly Label _disclaimer;
	readonly Button _letter;
	Action? _makeLetter;
	/// <summary>
	/// Most severe assessment from the last Evaluate, or null when no documents were passed.
	/// </summary>
	TaxInvoiceRules.Deadline? _worst;
	/// <summary>
	/// _forced is set only by ForceLate and is never cleared here, so later Evaluate calls keep
	/// showing the panel. _needAck2 holds the TooLate-and-taxable condition behind the second
	/// checkbox.
	/// </summary>
	bool _forced, _active, _needAck2;
	/// <summary>평가에 쓰는 자사 설정</summary>
	IssuerProfile? _issuer;
	public event Action? Changed;
	/// <summary>지연발급 안내문(PDF) 만들기 — 연결되면 안내문 버튼이 보인다</summary>
	public event Action? MakeLetterRequested
	{
		// The letter button is visible only while at least one handler is attached.
		add { _makeLetter += value; _letter.Visible = _makeLetter != null; }
		remove { _makeLetter -= value; _letter.Visible = _makeLetter != null; }
	}
	private void OnLetterClick(object? sender, EventArgs e) { _makeLetter?.Invoke(); }

	/// <summary>지연발급 안내문(PDF)을 연다</summary>
	public static void OpenLetter(IWin32Window owner, AppDb db, TaxInvoiceRecord record, string reasonText)
		=> ReasonDocDialog.OpenForLate(owner, db, record, reasonText);

	/// <inheritdoc cref="OpenLetter(IWin32Window, AppDb, TaxInvoiceRecord, string)"/>
	/// <remarks>증빙(Doc+Buyer) 형태 별칭. claimType 은 호출한 쪽의 법적 근거 라벨을 그대로 넘긴다.
	/// ownCorp 은 그 자료를 작성한 자사 사업자번호</remarks>
	public static void OpenLetter(IWin32Window owner, AppDb db, TaxInvoiceRules.Doc doc, Partner buyer, string claimType, string reasonText, string ownCorp = "")
		=> ReasonDocDialog.OpenForLate(owner, db, ReasonDocDialog.RecordFromDoc(doc, buyer, claimType) with { OwnCorp = ownCorp }, reasonText);

	/// <summary>작성 화면의 자사 설정을 넘긴다 — 평가 전에 불러 둔다</summary>
	internal void UseIssuer(IssuerProfile issuer) => _issuer = issuer;

	public LateNoticePanel()
	{
		_title = new Label { AutoSize = true, Font = new Font("맑은 고딕", 10f, FontStyle.Bold), ForeColor = Color.FromArgb(185, 28, 28) };
		_body = new Label { AutoSize = true, MaximumSize = new Size(900, 0), Font = new Font("맑은 고딕", 9.5f) };
		_reason = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
		_detail = new TextBox { Width = 360, PlaceholderText = "자세한 사유(선택, 150자까지)", MaxLength = 150 };
		_remark = new CheckBox { Text = "비고란에도 사유를 적기(거래처가 보는 문서에 인쇄됨)", AutoSize = true };
		_ack = new CheckBox { Text = "기한이 지난 것을 알고, 가산세 안내를 확인한 뒤 발행합니다.", AutoSize = true, Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold) };
		_ack2 = new CheckBox { Text = $"그 기간 부가세 신고에 이 매출이 들어갔는지 확인했습니다(빠졌다면 수정신고).", AutoSize = true };
		_disclaimer = new Label { AutoSize = true, Text = Disclaimer, ForeColor = UiTheme.TextMuted, Font = new Font("맑은 고딕", 8.5f) };
		// 지연발급 안내문(PDF) 버튼 — 연결되기 전에는 숨긴다
		_letter = new Button { Text = "📝 지연발급 안내문 만들기", AutoSize = true, Visible = false, FlatStyle = FlatStyle.System, Margin = new Padding(0, 6, 0, 0) };
		AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; BackColor = Color.FromArgb(254, 242, 242);
		// The panel starts hidden and is shown only by Evaluate.
		Padding = new Padding(10, 8, 10, 8); Margin = new Padding(0, 6, 0, 0); Visible = false;
		// With DropDownList, only listed reasons can be chosen. Nothing is preselected, so
		// ReasonText stays empty until the user picks one.
		_reason.Items.AddRange(Reasons);
		var col = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Dock = DockStyle.Fill };
		var line = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 0) };
		line.Controls.Add(new Label { Text = "지연 사유:", AutoSize = true, Padding = new Padding(0, 6, 4, 0) });
		line.Controls.Add(_reason); line.Controls.Add(_detail);
		col.Controls.AddRange(new Control[] { _title, _body, line, _remark, _ack, _ack2, _disclaimer });
		col.Controls.Add(_letter);
		_letter.Click += OnLetterClick;
		Controls.Add(col);
		_reason.SelectedIndexChanged += OnReasonChanged;
		_detail.TextChanged += OnDetailChanged;
		_ack.CheckedChanged += OnAckChanged;
		_ack2.CheckedChanged += OnAck2Changed;
		_remark.CheckedChanged += OnRemarkChanged;
	}
	private void OnReasonChanged(object? sender, EventArgs e) { Changed?.Invoke(); }
	private void OnDetailChanged(object? sender, EventArgs e) { Changed?.Invoke(); }
	private void OnAckChanged(object? sender, EventArgs e) { Changed?.Invoke(); }
	private void OnAck2Changed(object? sender, EventArgs e) { Changed?.Invoke(); }
	private void OnRemarkChanged(object? sender, EventArgs e) { Changed?.Invoke(); }

	/// <summary>매출 목록(작성일·구분·공급가액)의 발급기한 경과를 평가해 표시한다</summary>
	public void Evaluate(AppDb db, IEnumerable<(DateTime date, bool zeroRated, decimal supplyAmount)> docs, DateTime today, bool modify = false)
	{
		// The input is enumerated once, and every document is assessed against the same today.
		var rows = docs.ToList().Select(d => (d, dl: TaxInvoiceRules.Assess(db, _issuer, d.date, today, d.zeroRated))).ToList();
		// The highest Level wins. On a tie, OrderByDescending is stable, so the earliest such
		// document is kept.
		_worst = rows.Count == 0 ? null : rows.OrderByDescending(x => x.dl.Level).First().dl;
		// When nothing is late and the panel is not forced, it is hidden. Changed still fires, so
		// the host re-reads Ready, which becomes true because NeedsAck is now false.
		if (_worst == null || (!_worst.IsLate && !_forced)) { Visible = _active = false; _needAck2 = false; Changed?.Invoke(); return; }
		var lines = new List<string>();
		foreach (var (d, dl) in rows.Where(x => x.dl.IsLate))
		{
			lines.Add($"· {(d.zeroRated ? "세금계산서" : "계산서")} 작성일자 {d.date:yyyy-MM-dd}: {dl.Message}");
			// Penalty estimates are left out when the documents are modified invoices.
			if (!modify)
			{
				var (ours, theirs, basis) = TaxInvoiceRules.EstimatePenalty(dl, d.supplyAmount);
				lines.Add($"   예상 가산세(참고): 우리 가게 약 {ours:#,0}원" + (theirs != null ? $" · 거래처 약 {theirs:#,0}원({basis})" : $" · {basis}"));
			}
		}
		// This explains the forced case when the local assessment found no late document, so the
		// body is not empty.
		if (_forced && !rows.Any(x => x.dl.IsLate)) lines.Add("· 팝빌이 '지연 발행'이라며 확인을 요청했습니다(공휴일 계산 차이 등). 가산세 안내를 확인하고 사유를 선택하면 다시 보냅니다.");
		if (modify) lines.Add("· 수정세금계산서는 사유가 생긴 날의 다음 달 10일까지 발행합니다. 넘기면 가산세 대상일 수 있습니다.");
		// 기한을 많이 넘긴 과세 매출은 매입자발행세금계산서 신청 가능성을 안내한다
		if (_worst.Level >= TaxInvoiceRules.DeadlineLevel.TooLate && _worst.Taxable) lines.Add("· 발행하지 않으면 거래처가 세무서에 '매입자발행세금계산서'를 신청할 수 있습니다(과세기간 끝난 날부터 1년 안).");
		// Any level other than TooLate or Expired gets the generic late title, including the
		// forced case with nothing late.
		_title.Text = _worst.Level switch
		{
			TaxInvoiceRules.DeadlineLevel.TooLate => "✖ 기한이 많이 지났습니다 — '미발급' 가산세 대상",
			TaxInvoiceRules.DeadlineLevel.Expired => "✖ 확정신고기한 + 1년이 지났습니다 — 거래처 공제 불가",
			_ => "⚠ 발급기한이 지났습니다 — '지연발급' 가산세 대상",
		};
		_body.Text = string.Join("\n", lines);
		// This is the same condition as the purchaser-issued invoice line above, so the second
		// checkbox appears exactly when that line is shown.
		_needAck2 = _worst.Level >= TaxInvoiceRules.DeadlineLevel.TooLate && _worst.Taxable;
		_ack2.Visible = _needAck2;
		Visible = _active = true;
		Changed?.Invoke();
	}

	/// <summary>팝빌이 지연 발행이라며 세금계산서를 거부했을 때 — 화면에 가산세 안내를 띄워 확인을 받고 사유를 고른 뒤 다시 보낼 수 있게 한다</summary>
	public void ForceLate(AppDb db, IEnumerable<(DateTime date, bool zeroRated, decimal supplyAmount)> docs, DateTime today)
	{
		_forced = true;
		Evaluate(db, docs, today);
	}

	/// <summary>기한 경과가 있어 확인과 사유 선택이 필요한가</summary>
	public bool NeedsAck => _active && (_forced || _worst?.IsLate == true);
	/// <summary>
	/// True while the panel is shown after an Evaluate that found or was forced to show a late
	/// case.
	/// </summary>
	public bool Active => _active;
	public string ReasonText
	{
		get
		{
			var code = _reason.SelectedItem as string ?? "";
			var detail = _detail.Text.Trim();
			// For example, a listed reason plus the detail "x" gives "reason — x". "직접 입력" uses
			// only the detail, so an empty detail yields an empty text and keeps Ready false.
			var text = code == "직접 입력" ? detail : detail.Length > 0 ? code + " — " + detail : code;
			// A reason plus the separator plus a 150-character detail can exceed 150, so the
			// result is cut to 150 characters.
			return text.Length <= 150 ? text : text.Substring(0, 150);
		}
	}
	/// <summary>
	/// Ready is true when no acknowledgement is needed. Otherwise it requires the first checkbox, a
	/// non-empty reason, and the second checkbox when _needAck2 is set.
	/// </summary>
	public bool Ready => !NeedsAck || (_ack.Checked && ReasonText.Length > 0 && (!_needAck2 || _ack2.Checked));
	/// <summary>
	/// A null _worst falls into the default arm and reports "late".
	/// </summary>
	public string LevelCode => _worst?.Level switch { TaxInvoiceRules.DeadlineLevel.TooLate => "toolate", TaxInvoiceRules.DeadlineLevel.Expired => "expired", _ => "late" };
	/// <summary>
	/// Payload returns null unless acknowledgement is both needed and complete. It stamps the local
	/// time to the minute and the OS user name.
	/// </summary>
	public object? Payload() => NeedsAck && Ready
		? new { ack = true, level = LevelCode, reasonCode = _reason.SelectedItem as string ?? "", reasonText = ReasonText, ackAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), ackUser = Environment.UserName }
		: null;
	/// <summary>비고란에 넣을 지연발급 사유 줄 — 비고 체크를 켠 경우만 적는다</summary>
	public string? RemarkLine => NeedsAck && _remark.Checked && ReasonText.Length > 0 ? "지연발급 사유: " + ReasonText : null;
	/// <summary>지연발급 안내 메일 제목</summary>
	public string EmailSubject(DateTime writeDate, string companyName) => NeedsAck ? $"[지연발급 안내] {writeDate:yyyy년 M월}분 세금계산서 - {companyName}" : "";
	/// <summary>
	/// Exposes the shown title and body so tests can check the text Evaluate produced.
	/// </summary>
	internal string BodyTextForTest => _title.Text + "\n" + _body.Text;
	internal bool Ack2VisibleForTest => _needAck2;
	/// <summary>테스트용: 안내문(PDF) 버튼에 처리기가 연결돼 있는가</summary>
	internal bool LetterHookedForTest => _makeLetter != null;
	/// <summary>테스트용: 안내문(PDF) 버튼 누름을 흉내 낸다</summary>
	internal void ClickLetterForTest() { _makeLetter?.Invoke(); }
	/// <summary>테스트용: 사유·확인 입력을 흉내 낸다(Evaluate 후 호출)</summary>
	internal void FillForTest(int reasonIndex, string detail, bool ack, bool ack2 = false, bool remark = false)
	{ _reason.SelectedIndex = reasonIndex; _detail.Text = detail; _ack.Checked = ack; _ack2.Checked = ack2; _remark.Checked = remark; }
}
