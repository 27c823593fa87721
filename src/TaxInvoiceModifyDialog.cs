/*
 * Builds and issues a modified invoice against an already approved original, and leaves the
 * original record untouched. The constructor lays out the form and calls ApplyReason, which sets
 * which controls apply to the chosen reason code. Every later edit to the date, the amount
 * difference, a return quantity or the reason runs Rebuild. Rebuild asks
 * TaxInvoiceModifyRules.Build for the draft document and its errors, fills the grid and check
 * list, and lets the late-notice panel judge the date. UpdateIssue then enables the issue button
 * only when every gate passes. IssueAsync saves a local draft first, issues it, and deletes the
 * draft on a handled failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 이미 승인이 난 세금계산서를 고쳐 수정세금계산서로 발행한다(원본은 그대로 두고 별도 문서로 보낸다).
/// 국세청 전송이 끝난 문서에만 발행할 수 있다.
/// </summary>
internal sealed class TaxInvoiceModifyDialog : FitDialogForm
{
  private readonly AppDb _db;
  private readonly TaxInvoiceRecord _org;
  private readonly Partner _buyer;
  private readonly List<TaxInvoiceItem> _orgItems;
  /// <summary>
  /// Return balance for the original, read at construction and read again after a failed issue so
  /// the remaining quantities shown match the database.
  /// </summary>
  private TaxInvoiceModifyRules.ReturnBalance _returnBalance;
  private readonly FlowLayoutPanel _reasons;
  private readonly DateTimePicker _date;
  private readonly NumericUpDown _delta;
  private readonly DataGridView _items;
  private readonly Label _help;
  private readonly Label _checks;
  private readonly Button _issue;
  private readonly global::JalvaTec.LateNoticePanel _late;          // 지연 발행 안내 사유서
  private readonly Button _makeDoc;          // 사유 확인서 작성
  private readonly Button _advisor;
  /// <summary>
  /// Shown only while the selected reason still equals _adviceCode, so switching reasons hides
  /// advice given for another code.
  /// </summary>
  private string _advice;                       // 도우미가 권해 사유에 반영한 안내(검증 오류에 합치지 않는다)
  private int _adviceCode;
  /// <summary>
  /// Selected modify reason code; every rule, column and payload choice in this dialog branches on
  /// it.
  /// </summary>
  private int _code;
  /// <summary>
  /// Stays null until the Shown handler gets an answer and after a failed lookup, and a null state
  /// keeps the issue button disabled.
  /// </summary>
  private TaxInvoiceIssuer.DocState? _state;
  /// <summary>
  /// Rebuild always assigns _doc and _errors together; a null _doc means the current inputs give no
  /// issuable document.
  /// </summary>
  private TaxInvoiceRules.Doc ? _doc;
  private List<string> _errors;

  /// <summary>발행 요청을 보냈으면 true(접수 확인 포함). 화면을 다시 그릴 때를 알려 준다.</summary>
  public bool Issued { get; private set; }
  /// <summary>발행 사업자 — 다중 사업자 환경에서는 당초 문서가 발행된 쪽으로 고정해 보여만 준다(세금계산서는 그 사업자 이름으로 발행해야 한다).</summary>
  private readonly IssuerProfile _issuer;
  /// <summary>
  /// Disabled and holding at most the one original issuer, so the issuer can be seen but never
  /// changed.
  /// </summary>
  private readonly ComboBox _issuerBox;

  public TaxInvoiceModifyDialog(AppDb db, TaxInvoiceRecord org, Partner buyer)
  {
    _reasons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
    _db = db;
    _org = org;
    _buyer = buyer;
    // The issuer comes from the original's OwnCorp, never from a user choice.
    _issuer = IssuerProfiles.Find(db, org.OwnCorp);
    _late = new LateNoticePanel();
    _late.UseIssuer(_issuer);
    _orgItems = TaxInvoiceItems.Parse(org.ItemsJson);
    _returnBalance = db.ReadTaxReturnBalance(org);
    Text = $"수정{(org.TaxType == "면세" ? "계산서" : "세금계산서")} 발행 — {org.PartnerName} (당초 {org.IssueDate:yyyy-MM-dd} · {UiHelpers.Money(org.SupplyAmount + org.TaxAmount)}원)";
    StartPosition = FormStartPosition.CenterParent;
    Size = new Size(940, 820);
    Font = UiHelpers.BaseFont;
    BackColor = Color.White;

    _date = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 130, Value = DateTime.Today };
    _delta = new NumericUpDown { Minimum = -999_999_999, Maximum = 999_999_999, Width = 140, ThousandsSeparator = true };
    _items = UiHelpers.Grid("TaxModifyItems");
    _help = new Label { AutoSize = true, MaximumSize = new Size(860, 0), ForeColor = UiTheme.TextSecondary };
    _checks = new Label { AutoSize = true, MaximumSize = new Size(860, 0), Font = new Font("맑은 고딕", 10F) };
    _issue = UiHelpers.PrimaryButton("수정세금계산서 발행…");
    _makeDoc = UiHelpers.SoftButton("📝 확인서 작성");          // 사유 확인서 작성
    _advisor = UiHelpers.SoftButton("🧭 사유 선택 안내");
    _advice = "";
    // The default reason is set before the radio buttons are created so that the matching button
    // starts checked.
    _code = 3;
    _errors = new List<string>();
    _issuerBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 330, Enabled = false };

    var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, Padding = new Padding(12) };
    // Only the grid row takes a percentage height, so it grows with the window while the other
    // rows size to their content.
    foreach (SizeType s in new[] { SizeType.AutoSize, SizeType.AutoSize, SizeType.AutoSize, SizeType.Percent, SizeType.AutoSize, SizeType.AutoSize, SizeType.AutoSize })
      root.RowStyles.Add(s == SizeType.Percent ? new RowStyle(SizeType.Percent, 100) : new RowStyle(s));
    Controls.Add(root);
    root.Controls.Add(new Label { AutoSize = true, Font = UiHelpers.HeaderFont, Text = $"당초 승인번호 {org.ApprovalNo} · {TaxInvoiceModifyRules.DocName(org)} · 공급가액 {UiHelpers.Money(org.SupplyAmount)} · 세액 {UiHelpers.Money(org.TaxAmount)}" }, 0, 0);
    foreach (TaxInvoiceModifyRules.Reason reason in TaxInvoiceModifyRules.Reasons)
    {
      var rb = new RadioButton { Text = reason.Name, AutoSize = true, Tag = reason.Code, Checked = reason.Code == _code, Font = new Font("맑은 고딕", 10F, FontStyle.Bold) };
      // CheckedChanged fires on the button losing its check as well, so only the newly checked
      // button updates _code and reapplies the reason.
      rb.CheckedChanged += (_, _) => { if (rb.Checked) { _code = (int)rb.Tag; ApplyReason(); } };
      _reasons.Controls.Add(rb);
    }
    var reasonColumn = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
    reasonColumn.Controls.Add(_reasons);
    _advisor.Margin = new Padding(28, 4, 0, 0);
    _advisor.Click += (_, _) => OpenAdvisor();
    reasonColumn.Controls.Add(_advisor);
    root.Controls.Add(reasonColumn, 0, 1);
    var info = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
    // 발행 사업자 — 당초 문서의 사업자로 고정(다른 사업자 이름으로 발행하면 당초 문서와 맞지 않는 엉뚱한 문서가 된다)
    if (!_issuer.IsMain || IssuerProfiles.HasSubs(db))
    {
      var issuerRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 16, 0) };
      issuerRow.Controls.Add(new Label { Text = "발행 사업자:", AutoSize = true, Font = UiHelpers.HeaderFont, Padding = new Padding(0, 6, 0, 0) });
      _issuerBox.Items.Add(_issuer.DisplayName);
      _issuerBox.SelectedIndex = 0;
      issuerRow.Controls.Add(_issuerBox);
      issuerRow.Controls.Add(new Label { Text = "(당초 문서의 사업자)", AutoSize = true, ForeColor = UiTheme.TextMuted, Padding = new Padding(4, 6, 0, 0) });
      info.Controls.Add(issuerRow);
      info.SetFlowBreak(issuerRow, true);
    }
    info.Controls.Add(new Label { Text = "작성일자:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
    info.Controls.Add(_date);
    info.Controls.Add(new Label { Text = "   공급가액 차액(+/−):", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
    info.Controls.Add(_delta);
    info.Controls.Add(_help);
    root.Controls.Add(info, 0, 2);
    _items.ReadOnly = false;                              // 반품 수량 칸만 편집하도록 열별 잠금
    foreach ((string n, string h) in new[] { ("Name", "품목"), ("Qty", "당초 수량"), ("Supply", "당초 공급가액"), ("Remain", "반품 가능 수량"), ("Ret", "반품 수량(입력)"), ("NewSupply", "수정 공급가액"), ("NewTax", "수정 세액") })
    {
      _items.Columns.Add(n, h);
      // Only the return quantity column can be edited, and every other column is filled by
      // Rebuild.
      _items.Columns[n].ReadOnly = n != "Ret";
    }
    UiHelpers.RightAlign(_items, "Qty", "Supply", "Remain", "Ret", "NewSupply", "NewTax");
    foreach (TaxInvoiceItem item in _orgItems)
      _items.Rows.Add(item.Name, item.Qty.ToString("#,0.##"), UiHelpers.Money(item.Supply), "", "", "", "");
    _items.CellEndEdit += (_, _) => Rebuild();
    root.Controls.Add(_items, 0, 3);
    root.Controls.Add(_checks, 0, 4);
    root.Controls.Add(_late, 0, 5);
    // A change in the late panel only affects readiness, so it regates the button without
    // rebuilding the document.
    _late.Changed += UpdateIssue;
    var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
    Button close = UiHelpers.SoftButton("닫기");
    close.Click += (_, _) => Close();
    _issue.Click += async (_, _) => await IssueAsync();
    _makeDoc.Click += (_, _) => OpenReasonDoc(false);
    _late.MakeLetterRequested += () => OpenReasonDoc(true);
    buttons.Controls.AddRange(new Control[] { close, _issue, _makeDoc });
    root.Controls.Add(buttons, 0, 6);
    _date.ValueChanged += (_, _) => Rebuild();
    _delta.ValueChanged += (_, _) => Rebuild();
    // ApplyReason runs last because it touches the Ret and Remain columns and its date change
    // fires the handlers wired above.
    ApplyReason();

    Shown += async (_, _) =>
    {
      // The transmission state of the original is fetched only after the window is visible, so the
      // form opens without waiting on the network.
      try { _state = (await TaxInvoiceIssuer.StatesAsync(_db, new[] { _org.MgtKey })).GetValueOrDefault(_org.MgtKey); }
      catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
      {
        // 서버에 연결되지 않으면 오류 메시지 대신 상태 미확인으로 처리한다.
        _state = null;
      }
      // The dialog may have been closed while the lookup was awaited, and a disposed form must not
      // be rebuilt.
      if (!IsDisposed) Rebuild();
    };
  }

  /// <summary>
  /// These test hooks change the same fields the UI changes and pass through Rebuild or the radio
  /// handlers, so tests follow the user's path without a server.
  /// </summary>
  internal void SetStateForTest(TaxInvoiceIssuer.DocState? s) { _state = s; Rebuild(); }
  internal void SelectReasonForTest(int code) { foreach (RadioButton rb in _reasons.Controls) rb.Checked = (int)rb.Tag == code; }
  internal void SetReturnQtyForTest(int row, decimal q) { _items.Rows[row].Cells["Ret"].Value = q.ToString(); Rebuild(); }
  internal void SetDateForTest(DateTime d) => _date.Value = d;
  internal TaxInvoiceRules.Doc ? DocForTest => _doc;
  internal bool IssueEnabledForTest => _issue.Enabled;
  internal string ChecksForTest => _checks.Text;
  internal global::JalvaTec.LateNoticePanel LateForTest => _late;
  internal int CodeForTest => _code;
  internal void ApplyAdviceForTest(TaxInvoiceModifyAdvisor.Result r) => ApplyAdvice(r);
  /// <summary>화면에서 쌓인 본문을 넣어 만든 발행 내용 — 발행 때와 같은 BuildPayload를 쓴다.</summary>
  internal Dictionary<string, object>? PayloadForTest(string mgtKey) => _doc is { } d ? BuildPayload(d, mgtKey) : null;
  internal bool IssuerShownForTest => _issuerBox.Items.Count > 0;   // BuildPayload가 이 사업자 정보를 그대로 태운다

  /// <summary>현재 화면 상태로 발행 요청 내용을 만든다 — PayloadForTest와 발행 때가 같이 쓴다.</summary>
  private Dictionary<string, object> BuildPayload(TaxInvoiceRules.Doc doc, string mgtKey)
  {
    // The email subject takes the first space-separated word of the reason name, so a name "A B"
    // gives "[수정-A]". The remark line is passed only when the late panel produced one, and the
    // original management key ties the new document to its source.
    var reason = TaxInvoiceModifyRules.Get(_code);
    return TaxInvoiceIssuer.Payload(_db, doc, _buyer, _org.ClaimType, mgtKey, _code, _org.MgtKey, _late.Payload(), _late.RemarkLine != null ? new[] { _late.RemarkLine } : null,
      emailSubject: $"[수정-{reason.Name.Split(' ')[0]}] {_issuer.CorpName.Trim()} {doc.WriteDate:yyyy-MM-dd} 수정{(_org.TaxType == "면세" ? "계산서" : "세금계산서")}", issuer: _issuer);
  }

  private void OpenAdvisor()
  {
    using var dlg = new ModifyAdvisorDialog(_org.IssueDate, DateTime.Today);
    if (dlg.ShowDialog(this) == DialogResult.OK && dlg.Result is { } r)
      ApplyAdvice(r);
  }

  /// <summary>도우미의 확인 결과를 수정 사유에 반영하고 안내를 표시한다.</summary>
  private void ApplyAdvice(TaxInvoiceModifyAdvisor.Result r)
  {
    // Advice is applied only when Outcome is the default value and its code matches a known
    // reason; anything else leaves the form unchanged.
    if (r.Outcome != default
        || !TaxInvoiceModifyRules.Reasons.Any(x => x.Code == r.Code)) return;
    _adviceCode = r.Code;
    _advice = r.Message;
    // If r.Code is already selected no CheckedChanged fires, so the explicit Rebuild below is what
    // brings the new advice into the check list.
    foreach (RadioButton rb in _reasons.Controls) rb.Checked = (int)rb.Tag == r.Code;
    Rebuild();
  }

  /// <summary>이 문서의 증빙 사유서를 만들 자료 — 수정분은 문서 내용을 기준으로 한다.</summary>
  internal ReasonDocData BuildReasonDocData() =>
    ReasonDocData.ForModify(_db, _org, _code, _doc?.WriteDate ?? _date.Value.Date, _doc?.Supply ?? 0, _doc?.Tax ?? 0, _doc?.Items, _code == 3 ? ReturnQty() : null,
      today: DateTime.Today, lateReason: _late.NeedsAck ? _late.ReasonText : "");

  /// <summary>사유서 작성 창을 연다(지연 안내 사유서를 요청하면 그것을 맨 앞에 둔다).</summary>
  private void OpenReasonDoc(bool late)
  {
    var data = BuildReasonDocData();
    var kinds = ReasonDocKinds.Suggest(_code, true).ToList();
    // A requested late notice is moved to the front of the kinds, and otherwise it is removed
    // unless the late panel still needs acknowledgment.
    if (late) { kinds.Remove(ReasonDocKind.LateNotice); kinds.Insert(0, ReasonDocKind.LateNotice); }
    else if (!_late.NeedsAck) kinds.Remove(ReasonDocKind.LateNotice);
    using var dlg = new ReasonDocDialog(_db, data, kinds);
    dlg.ShowDialog(this);
  }

  /// <summary>
  /// Returns one quantity per grid row in row order, even when the return column is hidden.
  /// </summary>
  private List<decimal> ReturnQty()
  {
    var list = new List<decimal>();
    foreach (DataGridViewRow row in _items.Rows)
      list.Add(decimal.TryParse(Convert.ToString(row.Cells["Ret"].Value)?.Replace(",", ""), out decimal v) ? v : 0);
    return list;
  }

  private void ApplyReason()
  {
    TaxInvoiceModifyRules.Reason reason = TaxInvoiceModifyRules.Get(_code);
    _help.Text = "ℹ " + reason.Help;
    // The amount difference applies only to reason 2, and the return columns only to reason 3.
    _delta.Enabled = _code == 2;
    _items.Columns["Ret"].Visible = _code == 3;
    _items.Columns["Remain"].Visible = _code == 3;
    // A reason that keeps the original date forces and locks it; any other reason resets a date on
    // or before the original issue date to today, because a modified document cannot predate the
    // original.
    if (reason.OriginalDate)
      _date.Value = _org.IssueDate;
    else if (_date.Value.Date <= _org.IssueDate.Date)
      _date.Value = DateTime.Today;
    _date.Enabled = !reason.OriginalDate;
    Rebuild();
  }

  private void Rebuild()
  {
    (_doc, _errors) = TaxInvoiceModifyRules.Build(_org, _code, _date.Value, DateTime.Today, ReturnQty(), _delta.Value, _returnBalance);
    string buyerBn = TaxInvoiceRules.Digits(_org.BusinessNumber);
    // The original's business number must have 10 digits and match the current partner's; any
    // mismatch becomes an error and so blocks issuing.
    if (buyerBn.Length != 10 || buyerBn != TaxInvoiceRules.Digits(_buyer.BusinessNumber))
      _errors.Add("당초 문서와 현재 거래처의 사업자번호가 다르거나 비어 있습니다. 당초 문서의 받는 사업자를 확인해 주세요.");
    for (int i = 0; i < _items.Rows.Count; i++)
    {
      // For returns, modified items are found by their 1-based OriginalLine because a return
      // document need not keep every line. Other reasons match items by position.
      TaxInvoiceItem ? modified = _code == 3 ? _doc?.Items.FirstOrDefault(it => it.OriginalLine == i + 1) : _doc?.Items.ElementAtOrDefault(i);
      // Remaining quantities are shown only when the balance read without error and has an entry
      // for this row.
      _items.Rows[i].Cells["Remain"].Value = _returnBalance.Error.Length == 0 && i < _returnBalance.Items.Length ? _returnBalance.Items[i].Quantity.ToString("0.##") : "";
      _items.Rows[i].Cells["NewSupply"].Value = modified == null ? "" : UiHelpers.Money(modified.Supply);
      _items.Rows[i].Cells["NewTax"].Value = modified == null ? "" : UiHelpers.Money(modified.Tax);
    }
    var checks = _errors.Select(e => "✖ " + e).ToList();
    // A null state is worded as still checking rather than as an error, yet UpdateIssue still
    // treats it as not allowed.
    if (_state == null) checks.Add("… 당초 문서의 국세청 전송 상태를 확인하는 중입니다(서버 연결이 안 되면 발행할 수 없습니다).");
    else if (!_state.CanModify) checks.Add(_state.CanCancel
      ? "✖ 당초 문서가 아직 국세청으로 전송되지 않았습니다 — 수정세금계산서 대신 '발행취소'를 쓰세요(목록에서 오른쪽 클릭)."
      : $"✖ 당초 문서 상태가 '{_state.Text}'라 수정세금계산서를 발행할 수 없습니다.");
    else checks.Add("✔ 당초 문서 국세청 전송 완료 — 수정세금계산서를 발행할 수 있습니다.");
    if (_doc != null)
    {
      checks.Add($"수정 금액: 공급가액 {UiHelpers.Money(_doc.Supply)} · 세액 {UiHelpers.Money(_doc.Tax)} · 합계 {UiHelpers.Money(_doc.Total)}원 (작성일자 {_doc.WriteDate:yyyy-MM-dd})");
      // 수정 작성일자 기준 발급기한 안내
      if (_code is 2 or 3 or 4)
        checks.Add("ℹ " + TaxInvoiceRules.Assess(_db, _issuer, _doc.WriteDate, DateTime.Today, _doc.Taxable).Message.Replace("발급기한", "수정 발급기한"));
    }
    string? amendNotice = TaxInvoiceModifyAdvisor.AmendNotice(_code, _org.IssueDate, DateTime.Today);
    if (amendNotice != null) checks.Add("⚠ " + amendNotice);
    if (_adviceCode == _code && _advice.Length > 0) checks.Add("ℹ 도우미: " + _advice);
    _checks.Text = string.Join("\n", checks);
    // The same three reasons give the late panel one entry built from the draft, and all other
    // reasons give it an empty list.
    IReadOnlyList<(DateTime WriteDate, bool Taxable, decimal Supply)> taxList = _doc is { } md && _code is 2 or 3 or 4
      ? new[] { (WriteDate: md.WriteDate, Taxable: md.Taxable, Supply: md.Supply) }
      : Array.Empty<(DateTime WriteDate, bool Taxable, decimal Supply)>();
    // Evaluate must run before UpdateIssue because the button reads _late.Ready.
    _late.Evaluate(_db, taxList, DateTime.Today, modify: true);
    UpdateIssue();
  }

  private void UpdateIssue()
  {
    // All four gates must hold: a document, no errors, an original whose state allows modifying,
    // and a ready late panel.
    _issue.Enabled = _doc != null && _errors.Count == 0 && _state is { CanModify: true } && _late.Ready;
    _issue.BackColor = _issue.Enabled ? UiTheme.Accent : Color.FromArgb(229, 231, 235);
    _issue.ForeColor = _issue.Enabled ? Color.White : Color.FromArgb(156, 163, 175);
  }

  internal string ConfirmText()
  {
    TaxInvoiceModifyRules.Reason reason = TaxInvoiceModifyRules.Get(_code);
    // The issuer line appears only for a non-main issuer, and the unlink note differs for reason 1
    // from the other unlinking reasons.
    return $"수정{(_org.TaxType == "면세" ? "계산서" : "세금계산서")}({reason.Name})를 실제로 발행합니다.\n\n"
      + (_issuer.IsMain ? "" : $"발행 사업자: {_issuer.DisplayName}\n")
      + $"받는 곳: {_org.PartnerName} ({_org.BusinessNumber})\n당초 승인번호: {_org.ApprovalNo}\n"
      + $"작성일자: {_doc?.WriteDate:yyyy-MM-dd}\n수정 금액: 합계 {UiHelpers.Money(_doc?.Total ?? 0)}원 (공급가액 {UiHelpers.Money(_doc?.Supply ?? 0)} · 세액 {UiHelpers.Money(_doc?.Tax ?? 0)})\n\n"
      + "· 발행하면 국세청으로 자동 전송되며, 발행 1건으로 셉니다.\n"
      + "· 팝빌(㈜링크허브) 서비스로 발행·전송됩니다 — 요금·약관은 [연동 가입·인증서] 창에서 볼 수 있습니다.\n"
      + (reason.Unlink ? "· 당초 세금계산서와 원장 거래의 연결을 풉니다" + (_code == 1 ? " — 바른 내용은 원장에서 다시 발행하세요.\n" : " — 원장의 매출도 정리해 주세요.\n") : "")
      + "\n발행할까요?";
  }

  private async Task IssueAsync()
  {
    // The enabled state and document are checked again because this can run from a stale click or
    // a test.
    if (!_issue.Enabled || _doc == null) return;
    // The second button (No) is the default, so pressing Enter does not issue.
    if (MessageBox.Show(this, ConfirmText(), "수정세금계산서 — 마지막 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
      return;
    // Disabled at once so a second click cannot start another issue while this one is awaited.
    _issue.Enabled = false;
    TaxInvoiceModifyRules.Reason reason = TaxInvoiceModifyRules.Get(_code);
    // ① 로컬에 먼저 '작성'으로 저장하고 문서관리번호를 만든다(목록에서 이 수정분의 상태가 보이고, 발행 중 창이 닫혀도 추적된다)
    long id = _db.SaveTaxInvoice(new TaxInvoiceRecord(
      0, _doc.WriteDate, "매출", _org.PartnerName, _org.BusinessNumber, _doc.Supply, _doc.Tax, "작성",
      $"수정({reason.Name}) · 당초 {_org.IssueDate:yyyy-MM-dd} 승인번호 {_org.ApprovalNo} (발행 중)", "", false, false,
      JsonSerializer.Serialize(_doc.Items), ClaimType: _org.ClaimType, TaxType: _org.TaxType,
      PartnerId: _org.PartnerId, ModifyCode: _code, OrgApprovalNo: _org.ApprovalNo, OwnCorp: _org.OwnCorp), false);
    // The key joins a fixed prefix, the write date as yyyyMMdd and the new id, so id 57 gives
    // "BJM" + date + "-57".
    string mgtKey = $"BJM{_doc.WriteDate:yyyyMMdd}-{id}";
    try
    {
      // First throws InvalidOperationException if the saved row is not found in that day's range,
      // and the handler below then deletes the draft.
      TaxInvoiceRecord stored = _db.GetTaxInvoices(_doc.WriteDate, _doc.WriteDate).First(x => x.Id == id);
      TaxInvoiceRecord saved = stored with
      {
        MgtKey = mgtKey,
        Memo = $"수정({reason.Name}) · 당초 {_org.IssueDate:yyyy-MM-dd} 승인번호 {_org.ApprovalNo}"
      };
      // The first record still carries the "(발행 중)" memo, and the second carries the key and the
      // final memo. unlinkInvoiceId is set only for reasons that unlink the original.
      string appr = await TaxInvoiceIssuer.IssuePreparedAsync(_db, stored, saved, BuildPayload(_doc, mgtKey),
        sourceInvoiceId: _org.Id, unlinkInvoiceId: reason.Unlink ? _org.Id : 0);
      Issued = true;
      MessageBox.Show(this, $"수정{(_org.TaxType == "면세" ? "계산서" : "세금계산서")}를 발행했습니다.\n승인번호 {appr}", "발행 완료", MessageBoxButtons.OK, MessageBoxIcon.Information);
      DialogResult = DialogResult.OK;
      Close();
    }
    catch (TaxInvoiceIssuer.IssuePendingException)   // 접수 확인 불가(타임아웃) — 발행중으로 남기고 '전송상태 확인'으로 이어진다
    {
      // A pending issue keeps the draft record so the status check in the list can follow it up
      // later.
      Issued = true;
      MessageBox.Show(this, "팝빌 접수 여부를 확인 중입니다. 문서번호를 남겨 두었습니다. 목록에서 [전송상태 확인]을 눌러 주세요.",
        "발행 확인 중", MessageBoxButtons.OK, MessageBoxIcon.Information);
      DialogResult = DialogResult.OK;
      Close();
    }
    catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or JsonException)
    {
      // Every handled failure removes the unapproved draft before deciding how to report it.
      _db.DeleteTaxInvoice(id, false);                              // 미승인 수정분은 남기지 않는다
      if (TaxInvoiceIssuer.IsLateConfirm(ex))
      {
        // 지연 발행 확인이 요청되면 안내 사유서 칸을 띄우고, 사유를 고르고 확인한 뒤 다시 발행하게 한다.
        _late.ForceLate(_db, new[] { (WriteDate: _doc.WriteDate, Taxable: _doc.Taxable, Supply: _doc.Supply) }, DateTime.Today);
        UpdateIssue();
        MessageBox.Show(this, "팝빌이 '지연 발행'이라며 확인을 요청했습니다.\n아래 빨간 칸에서 사유를 고르고 확인을 체크한 뒤 다시 발행해 주세요.",
          "지연 발행 확인", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return;
      }
      MessageBox.Show(this, "발행하지 못했습니다: " + TaxInvoiceIssuer.Friendly(ex.Message), "수정세금계산서", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      // The balance is read again and the form is rebuilt, which also lets UpdateIssue enable the
      // button again if every gate still holds.
      _returnBalance = _db.ReadTaxReturnBalance(_org);
      Rebuild();
    }
  }
}
