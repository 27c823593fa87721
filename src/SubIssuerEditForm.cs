/*
 * Adds or edits one sub-issuer profile and saves it locally, with the tax office and the server
 * when it can. The constructor builds the labelled rows and pre-fills them from the profile being
 * edited. SaveAsync then runs in order: BuildProfile, SubIssuerRules.Check, a tax-office check
 * with a status-lookup fallback, and registration through SubIssuerClient. Each saving path
 * upserts into AppDb. When there is no license or the network fails, the profile is kept on this
 * PC only. Two event handlers share _corpTouched to decide whether the corporation box still
 * follows the business number. The caller reads Saved and ResultText after DialogResult.OK.
 */
using System.Drawing;
using System.Text.Json;

namespace JalvaTec;

/// <summary>하위사업자 1개 추가·수정. 라이선스별로 3개까지.
///
/// 필수는 사업자등록번호·상호·대표자 — 개업일자·업태·종목·이메일은 국세청 조회로
/// 채워지고, 없어도 팝빌이 받아 줍니다. 저장하면 국세청 상태를 조회하고, 라이선스로 팝빌 서버에 등록합니다.
/// 인터넷이 안 되면 이 PC에만 저장 — 인터넷이 되면 이 창을 다시 열면 서버에 등록합니다.</summary>
internal sealed class SubIssuerEditForm : FitDialogForm
{
    private readonly AppDb _db;
    /// <summary>
    /// Null means a new profile. It picks the button text, the read-only number and Check's "new"
    /// flag. It is also BuildProfile's base record and the source of the server status kept on
    /// local-only saves.
    /// </summary>
    private readonly IssuerProfile? _origin;
    private readonly TextBox _bizNo, _name, _ceo, _addr, _bizType, _bizClass, _contact, _email, _tel, _label;
    private readonly DateTimePicker _openDate;
    private readonly CheckBox _corp;
    private readonly NumericUpDown _fiscal;
    private readonly Label _result;
    private readonly Button _save;
    /// <summary>
    /// True once the corporation box has changed by any means other than the business-number
    /// handler below.
    /// </summary>
    private bool _corpTouched;

    /// <summary>화면별 자동 검증용.</summary>
    internal void TypeBizNoForTest(string s) => _bizNo.Text = s;
    internal string BizNoTextForTest => _bizNo.Text;

    /// <summary>저장 결과 — 화면이 팝업 뒤에서 받아 상태바에 알립니다.</summary>
    public string ResultText { get; private set; } = "";

    /// <summary>저장된 하위사업자 — 호출 측이 화면에서 바로 선택하게 합니다.</summary>
    public IssuerProfile? Saved { get; private set; }

    public SubIssuerEditForm(AppDb db, IssuerProfile? editing = null, string defaultBizNo = "")
    {
        _db = db;
        _origin = editing;
        AcceptButton = null;
        StartPosition = FormStartPosition.CenterParent;
        SizeToSlot(new Size(720, 660));

        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(12) };

        void row(string label, params Control[] controls)
        {
            var line = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 1, 0, 1) };
            line.Controls.Add(new Label { Text = label, AutoSize = true, MinimumSize = new Size(110, 0), Padding = new Padding(0, 6, 0, 0) });
            foreach (var c in controls)
                line.Controls.Add(c);
            flow.Controls.Add(line);
        }
        static Label hint(string t) => new() { Text = t, AutoSize = true, ForeColor = UiTheme.TextMuted, Padding = new Padding(6, 6, 0, 0) };

        _bizNo = new TextBox { Width = 140 };
        _name = new TextBox { Width = 260 };
        if (editing != null)
        {
            _bizNo.Text = editing.BizNo;
            _bizNo.ReadOnly = true; // 이미 등록된 사업자 — 번호는 바꾸지 않음
        }

        _ceo = new TextBox { Width = 120 };
        _openDate = new DateTimePicker { Width = 130, Format = DateTimePickerFormat.Short };
        _addr = new TextBox { Width = 420 };
        _bizType = new TextBox { Width = 160 };
        _bizClass = new TextBox { Width = 200 };
        _contact = new TextBox { Width = 120 };
        _email = new TextBox { Width = 200 };
        _tel = new TextBox { Width = 140 };
        _label = new TextBox { Width = 160 };
        _corp = new CheckBox { Text = "사업자 (끄면 개인)", AutoSize = true };
        _corp.CheckedChanged += (_, _) => { _corpTouched = true; _fiscal.Enabled = _corp.Checked; };
        _corpTouched = false;
        // Minimum 1 lifts the starting value to 1, so a new profile shows month 1 until the user
        // or an edited profile changes it.
        _fiscal = new NumericUpDown { Width = 70, Minimum = 1, Maximum = 12 };
        // 사업자등록번호를 손대면 법인 여부를 번호로 다시 판단 — 사용자가 직접 바꾼 뒤엔 안 건드림
        _bizNo.TextChanged += (_, _) => { if (!_corpTouched) { _corp.Checked = IssuerProfiles.LooksCorporation(_bizNo.Text); _corpTouched = false; } };
        if (editing != null)
        {
            _name.Text = editing.CorpName;
            _ceo.Text = editing.CeoName;
            // An unparseable or empty date leaves the picker at its default value.
            if (DateTime.TryParse(editing.OpenDate, out var openDate))
                _openDate.Value = openDate;
            _addr.Text = editing.Addr;
            _bizType.Text = editing.BizType;
            _bizClass.Text = editing.BizClass;
            _contact.Text = editing.ContactName;
            _email.Text = editing.Email;
            _tel.Text = editing.Tel;
            _label.Text = editing.Label;
            // A stored null means the user never chose, so the value is derived from the number
            // again.
            _corp.Checked = editing.Corporation ?? IssuerProfiles.LooksCorporation(editing.BizNo);
            // NumericUpDown throws on values outside 1–12, so a stored 0 or other bad month is
            // skipped and the default stays.
            if (editing.FiscalEndMonth is >= 1 and <= 12)
                _fiscal.Value = editing.FiscalEndMonth;
        }

        var addrSearch = new Button { Text = "주소검색", AutoSize = false, Size = new Size(82, 30) };
        UiTheme.StyleButton(addrSearch);
        // The button stays disabled while the postcode dialog is awaited. IsDisposed is checked
        // because the form may close during the await.
        addrSearch.Click += async (_, _) =>
        {
            addrSearch.Enabled = false;
            try
            {
                var hit = await PostcodeSearch.SearchDialogAsync(this);
                if (IsDisposed || hit == null)
                    return;
                // The trailing space and caret at the end let the user type the detailed address
                // straight after the found one.
                _addr.Text = hit.BestAddress + " ";
                _addr.Focus();
                _addr.SelectionStart = _addr.Text.Length;
            }
            catch (Exception)
            {
                if (!IsDisposed)
                    MessageBox.Show(this, "주소 검색에 연결하지 못했습니다. 인터넷 연결을 확인하거나 주소를 직접 입력해 주세요.", "주소 검색");
            }
            finally { if (!addrSearch.IsDisposed) addrSearch.Enabled = true; }
        };

        row("사업자등록번호*", _bizNo, hint("사업자등록증의 10자리 숫자"));
        row("상호*", _name, hint("가나상사 — 사업자등록증의 상호 그대로. 별칭·본지점 표시는 '.' 뒤에 적습니다"));
        row("대표자*", _ceo, hint(""));
        row("개업일자*", _openDate, hint("국세청에 조회할 때 씁니다 — 사업자등록증으로 확인해 주세요"));
        row("주소", _addr, addrSearch);
        row("업태", _bizType, hint("국세청에 조회됩니다. 다르면 사업자등록증대로 적어 주세요"));
        row("종목", _bizClass, hint("사업자등록증의 종목"));
        row("담당자명", _contact, hint("세금계산서의 담당자"));
        row("담당자 이메일", _email, hint("국세청에 조회됩니다. 다르면 등록증대로 적어 주세요"));
        row("담당자 연락처", _tel, hint(""));
        row("별칭", _label, hint("회사가 여럿일 때 구분하는 표시. 상호에는 적지 않습니다"));
        row("", _corp, hint(""));
        row("사업연도 종료월", _fiscal, hint("법인만 — 12월 결산 법인이면 12"));

        _result = new Label { ForeColor = UiTheme.TextMuted, AutoSize = true, MaximumSize = new Size(600, 0) };
        flow.Controls.Add(_result);

        _save = new Button { Text = editing == null ? "등록…" : "저장…" };
        UiTheme.StyleButton(_save, accent: true);
        _save.Click += async (_, _) => await SaveAsync();
        var cancelLine = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Dock = DockStyle.Bottom, FlowDirection = FlowDirection.LeftToRight };
        cancelLine.Controls.Add(_save);
        var cancel = new Button { Text = "취소", DialogResult = DialogResult.Cancel };
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        cancelLine.Controls.Add(cancel);

        Controls.Add(flow);
        Controls.Add(cancelLine);
        // Index 1 is the cancel button because save was added to cancelLine first.
        CancelButton = (Button)cancelLine.Controls[1];

        // 신규 추가할 때 기본 사업자번호 — 내 사업자번호로 시작하는 게 보통이라 미리 채워 둡니다
        if (editing == null && defaultBizNo.Length > 0)
            _bizNo.Text = defaultBizNo;
    }

    private async Task SaveAsync()
    {
        var p = BuildProfile();
        // Check receives the company's own business number, every stored profile and a new-or-edit
        // flag. Any returned problem stops the save and lists one per line.
        var problems = SubIssuerRules.Check(p, _db.GetSetting("company.business_number", ""), IssuerProfiles.All(_db), _origin == null);
        if (problems.Count > 0)
        {
            ShowResult("✖ " + string.Join("\n✖ ", problems), true);
            return;
        }

        // 라이선스가 없으면 서버 등록은 못 합니다 — 이 PC에만 저장하고, 나중에 다시 열어 등록합니다
        if (!IssuerProfiles.ServerAvailable(_db))
        {
            // Keeps the previous server status so a local save doesn't erase it; a new profile
            // gets "".
            Saved = p with { ServerStatus = _origin?.ServerStatus ?? "" };
            IssuerProfiles.Upsert(_db, Saved);
            ResultText = $"ℹ {p.ShortName}을(를) 이 PC에 저장했습니다. 라이선스를 등록한 뒤 이 창을 다시 열면 국세청 확인·서버 등록을 합니다.";
            DialogResult = DialogResult.OK;
            Close();
            return;
        }

        // Every path, including the early returns on a bad tax-office result, reaches the finally
        // that re-enables it.
        _save.Enabled = false;
        var doneLines = new List<string>();
        try
        {
            // 1) 국세청 상태 조회 — '꺼진 사업자'와 업태·종목·개업일을 잡아내고, 사업자와 대조합니다
            BizStatus? nts = null;
            var ntsSucceeded = false;
            ShowResult("⏳ 국세청에서 확인하는 중…", false);
            try
            {
                // FromNts turns the raw result into a reject flag, a display line and a tax-type
                // code. A reject shows the line and leaves the form open.
                var (ok, summary, status) = await BizCheckClient.ValidateAsync(_db, p.Key, _openDate.Value, p.CeoName);
                var (bad, line, newType) = SubIssuerRules.FromNts(ok, summary, status);
                if (bad)
                {
                    ShowResult(line, true);
                    return;
                }
                doneLines.Add(line);
                nts = status;
                ntsSucceeded = true;
                // An empty code keeps the earlier TaxTypeCd. The check time is stamped only after
                // a successful validation.
                p = p with { TaxTypeCd = newType.Length > 0 ? newType : p.TaxTypeCd, NtsCheckedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm") };
            }
            catch (InvalidOperationException noCheck) when (noCheck.Message.Contains("준비 중"))
            {
                // Only "준비 중" messages are handled here; any other InvalidOperationException
                // reaches the outer catch and stops the save.
                doneLines.Add("ℹ 국세청 확인은 아직 준비 중입니다 — 판매처가 사업자등록증 내용으로 확인합니다.");
            }
            // 국세청 확인에서 상태를 받지 못했을 때만 사업자상태를 따로 조회합니다
            if (nts == null)
            {
                try
                {
                    // Runs when validation was unavailable, or when it succeeded but returned no
                    // status. In the second case ntsSucceeded is true, so no second line is added
                    // and only the tax type is taken.
                    var list = await BizCheckClient.StatusAsync(_db, new[] { p.Key });
                    if (list.FirstOrDefault() is { } st)
                    {
                        var (bad, line, tcd) = SubIssuerRules.FromNts(true, "", st); // 조회 자체는 됐음 — 상태만 본다
                        if (bad)
                        {
                            ShowResult(line, true);
                            return;
                        }
                        if (!ntsSucceeded)
                            doneLines.Add(line.Replace("국세청 확인 완료", "국세청 상태 조회"));
                        p = p with { TaxTypeCd = tcd.Length > 0 ? tcd : p.TaxTypeCd };
                    }
                }
                catch (InvalidOperationException status) when (status.Message.Contains("준비 중"))
                {
                    // 사업자상태 조회는 운영 기능이 준비되지 않은 환경이 있다 — 번호·국세청 확인 단계가 이미 통과됐으니 그대로 등록합니다
                }
            }

            // 2) 팝빌 서버에 등록 — 이미 서버에서 확인된 사업자는 정보만 고칩니다
            if (_origin is { ServerStatus: "verified" })
            {
                // A profile the server already verified is only updated locally; no registration
                // call is made.
                IssuerProfiles.Upsert(_db, p);
                doneLines.Add($"✔ {p.ShortName} 정보를 수정했습니다.");
            }
            else
            {
                ShowResult("⏳ 서버에 등록하는 중…", false);
                var r = await SubIssuerClient.AddAsync(_db, p);
                // An empty status from the server keeps the one the profile already had.
                p = p with { ServerStatus = r.Status.Length > 0 ? r.Status : p.ServerStatus };
                IssuerProfiles.Upsert(_db, p);
                // Runs after the upsert so values the server returns overwrite what the user
                // typed.
                if (r.List.Corps.Count > 0) // 서버가 돌려준 값으로 맞춰 둡니다(사업자명 등)
                    IssuerProfiles.ApplyServer(_db, r.List.Corps);
                doneLines.Add(StatusLine(p, r.Message));
            }

            Saved = p;
            ResultText = string.Join("\n", doneLines);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (InvalidOperationException e)
        {
            // The form stays open with the message, so the user can correct input and retry.
            ShowResult("✖ 등록하지 못했습니다: " + TaxInvoiceIssuer.Friendly(e.Message), true);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException) // 서버에 닿지 않는 등 — 이 PC에만 저장
        {
            // Transport, timeout and parse failures save locally like the no-license path, then
            // close the form with OK.
            Saved = p with { ServerStatus = _origin?.ServerStatus ?? "" };
            IssuerProfiles.Upsert(_db, Saved);
            ResultText = $"ℹ 서버에 연결하지 못해 {p.ShortName}을(를) 이 PC에만 저장했습니다. 인터넷이 되면 이 창을 다시 열어 주세요 — 그때 서버에 등록합니다.";
            DialogResult = DialogResult.OK;
            Close();
        }
        finally
        {
            if (!IsDisposed)
                _save.Enabled = true;
        }
    }

    /// <summary>창을 그 크기로 두되 화면(작업 영역)을 넘지 않게 줄인다.</summary>
    private void SizeToSlot(Size size)
    {
        // Uses the screen under the mouse, so on multiple monitors the limit comes from the one
        // the user is working on.
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        Size = new Size(Math.Min(size.Width, area.Width), Math.Min(size.Height, area.Height));
    }

    internal IssuerProfile BuildProfile()
    {
        // Editing starts from the stored record, so fields not set below, such as ServerStatus,
        // TaxTypeCd and NtsCheckedAt, carry over. A new profile starts from an empty record.
        var o = _origin ?? new IssuerProfile("", "", "");
        var digits = TaxInvoiceRules.Digits(_bizNo.Text);
        var autoCorp = IssuerProfiles.LooksCorporation(digits);
        // Example: a number that looks like a corporation with the box left checked on a new
        // profile stores Corporation null; unchecking it stores false.
        return o with
        {
            BizNo = digits,
            CorpName = _name.Text.Trim(),
            CeoName = _ceo.Text.Trim(),
            OpenDate = _openDate.Value.ToString("yyyy-MM-dd"),
            Addr = _addr.Text.Trim(),
            BizType = _bizType.Text.Trim(),
            BizClass = _bizClass.Text.Trim(),
            ContactName = _contact.Text.Trim(),
            Email = _email.Text.Trim(),
            Tel = _tel.Text.Trim(),
            Label = _label.Text.Trim(),
            // 체크박스가 번호로 판단한 값 그대로이고 저장된 값도 없으면 비워 둡니다 — 그 밖에는 체크박스 값
            Corporation = _corp.Checked == autoCorp && o.Corporation == null ? null : _corp.Checked,
            FiscalEndMonth = (int)_fiscal.Value,
            Removed = false,
            IsMain = false,
        };
    }

    private void ShowResult(string text, bool bad)
    {
        _result.Text = text;
        // Red for failures, green for lines starting with ✔, and strong text for progress and info
        // lines.
        _result.ForeColor = bad ? UiTheme.Danger : text.StartsWith('✔') ? Color.FromArgb(21, 128, 61) : UiTheme.TextStrong;
    }

    internal static string StatusLine(IssuerProfile p, string serverMessage)
    {
        // Statuses other than the three named ones are described by IssuerProfiles.StatusText.
        var head = p.ServerStatus switch
        {
            "verified" => $"✔ {p.ShortName}: 사용 가능 — 이제 [팝빌 가입·인증서 안내]를 하면 이 사업자로 전자발행할 수 있습니다.",
            "pending" => $"⏳ {p.ShortName}: 판매처 확인 대기 — 판매처가 확인하면 쓸 수 있습니다(보통 하루 안).",
            "blocked" => $"✖ {p.ShortName}: 사용 막힘 — 판매처에 문의해 주세요.",
            _ => $"ℹ {p.ShortName}: {IssuerProfiles.StatusText(p.ServerStatus)}",
        };
        // A non-empty server message goes on its own indented line under the status.
        return head + (serverMessage.Length > 0 ? "\n   " + serverMessage : "");
    }

    /// <summary>화면별 자동 검증용 — 사용자가 입력한 값만 채웁니다(나머지는 빈칸).</summary>
    internal void FillForTest(string biz, string name, string ceo, string label = "")
    {
        // Setting the text fires the TextChanged handler, so the corporation box is re-derived
        // unless it was already touched.
        _bizNo.Text = biz;
        _name.Text = name;
        _ceo.Text = ceo;
        _label.Text = label;
    }

    /// <summary>화면별 자동 검증용.</summary>
    internal bool CorpCheckedForTest => _corp.Checked;
    internal bool BizNoReadOnlyForTest => _bizNo.ReadOnly;
}
