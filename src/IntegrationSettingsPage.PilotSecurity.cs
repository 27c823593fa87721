using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalvaTec;

internal sealed partial class IntegrationSettingsPage : UserControl, IPageActivated
{
    /// <summary>사업자번호 입력란과 국세청 조회 버튼, 조회 결과, 면세사업자 체크를 한 묶음으로 만든다</summary>
    private Control CompanyBizNoWithNts()
    {
        // Column 0 stretches for the input and column 1 fits the button. Rows hold the input, the
        // lookup result and the exempt box.
        var box = new TableLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2,
            RowCount = 3, Margin = Padding.Empty,
        };
        box.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        box.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        box.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        box.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        box.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var field = CompanyNumberInput(_companyBizNo, true);
        field.Dock = DockStyle.Top;
        box.Controls.Add(field, 0, 0);
        var btn = new StandardActionButton
        {
            Text = "국세청 조회", AccessibleName = "우리 사업자번호 국세청 상태 조회",
            AutoSize = true, Dock = DockStyle.Top, MinimumSize = new(0, 30),
            FlatStyle = FlatStyle.Flat, ForeColor = UiTheme.AccentDark,
            BackColor = UiTheme.AccentSoft, Margin = new(8, 0, 0, 0),
        };
        btn.FlatAppearance.BorderColor = UiTheme.Border;
        btn.Click += async (_, _) => await CheckCompanyNtsAsync(showErrors: true);
        _companyNtsButton = btn;
        box.Controls.Add(btn, 1, 0);
        // 조회 결과가 길면 정해진 폭에서 줄바꿈되게 한다
        _companyNtsInfo.MaximumSize = new(370, 0);
        box.Controls.Add(_companyNtsInfo, 0, 1);
        box.SetColumnSpan(_companyNtsInfo, 2);
        // 사업자번호를 바꾸면 조회 결과 문구를 다시 맞춘다
        _companyBizNo.TextChanged += (_, _) => RefreshCompanyNtsInfo();
        RefreshCompanyNtsInfo();
        // 면세사업자 체크 줄 — 저장된 분류로 시작하고, 바꾸면 바로 적용한다
        _companyExempt.Checked = VatPolicy.IsExemptBusiness(_db);
        _companyExempt.CheckedChanged += (_, _) => OnCompanyExemptChanged();
        new HelpTip().SetToolTip(_companyExempt,
            "켜면 매출 명세서·원장·월말 계산서에 부가세를 넣지 않습니다(모든 매출 품목을 면세로).\n" +
            "심부름으로 과세 물건을 납품해도 부가세가 찍히지 않습니다. 매입은 그대로입니다.\n" +
            "[국세청 조회] 결과가 면세사업자면 켜기를 권합니다.");
        box.Controls.Add(_companyExempt, 0, 2);
        box.SetColumnSpan(_companyExempt, 2);
        return box;
    }

    /// <summary>면세사업자 선택을 바꾸면 묻는다 — 지난 매출 줄을 바꿀지, 앞으로만 쓸지.
    /// 취소하면 체크를 되돌린다. 시험에서는 확인 창을 대신 답할 수 있다</summary>
    private void OnCompanyExemptChanged()
    {
        // A test hook that is set answers every question, and no MessageBox opens.
        DialogResult Ask(string text, MessageBoxButtons buttons) =>
            ExemptAskForTest?.Invoke(text) ?? MessageBox.Show(this, text, "면세사업자", buttons,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
        if (_syncingExempt) return;
        if (_companyExempt.Checked)
        {
            var ans = Ask(
                "면세사업자로 처리합니다 — 앞으로 매출은 모든 품목을 면세로 기록하고, 명세서·원장·월말 계산서에 부가세를 넣지 않습니다(매입은 그대로).\n\n" +
                "지난 매출 줄의 부가세도 면세로 바꿀까요?\n[예] 지난 매출까지 바꿈 · [아니요] 앞으로만 · [취소] 바꾸지 않음",
                MessageBoxButtons.YesNoCancel);
            // Turn the guard on before reverting the box, so the reverted CheckedChanged returns
            // at the guard instead of asking again.
            if (ans == DialogResult.Cancel) { _syncingExempt = true; _companyExempt.Checked = false; _syncingExempt = false; return; }
            // The second argument says whether past sales lines are rewritten too. The count it
            // returns is shown only for Yes.
            int n = _db.SetExemptBusiness(true, ans == DialogResult.Yes);
            // The row count is shown only when a real dialog asked. When the test hook answers, no
            // box opens.
            if (ans == DialogResult.Yes && ExemptAskForTest is null)
                MessageBox.Show(this, $"지난 매출 줄 {n:#,0}개의 부가세를 면세로 바꿨습니다.", "면세사업자");
        }
        else
        {
            var ans2 = Ask(
                "면세사업자 처리를 끕니다 — 앞으로 저장하는 매출부터 품목의 과세·면세대로 부가세를 나눕니다(지난 매출은 그대로).",
                MessageBoxButtons.OKCancel);
            if (ans2 == DialogResult.Cancel) { _syncingExempt = true; _companyExempt.Checked = true; _syncingExempt = false; return; }
            _db.SetExemptBusiness(false, false);
        }
    }

    /// <summary>[시험 전용] 면세사업자 체크박스</summary>
    internal CheckBox CompanyExemptForTest => _companyExempt;

    /// <summary>저장된 조회 결과(조회일 + 국세청 상태)를 지금 사업자번호에 맞춰 화면 문구로</summary>
    private void RefreshCompanyNtsInfo() =>
        _companyNtsInfo.Text = CompanyNtsInfo.Describe(_db, _companyBizNo.Text);

    /// <summary>입력란의 사업자번호로 국세청 상태를 조회해 저장하고 화면에 표시한다.
    /// 조회하는 동안 버튼을 막고 끝나면 푼다. 반환: 화면 문구(문제가 있으면 설명)</summary>
    private async Task<string> CheckCompanyNtsAsync(bool showErrors)
    {
        // The length check uses what Digits returns, not the raw text.
        var bizNo = TaxInvoiceRules.Digits(_companyBizNo.Text);
        string error = null;
        if (bizNo.Length != 10)
            error = "사업자등록번호 10자리를 먼저 넣어 주세요.";
        else
        {
            // The button is null until CompanyBizNoWithNts has run, so the lookup can still run
            // without it.
            if (_companyNtsButton is { } b0)
            {
                b0.Enabled = false;
                b0.Text = "조회 중";
            }
            try
            {
                // Only one number is sent, so only the first result matters. An empty reply ends
                // up as the "no result" message.
                var result = (await BizCheckClient.StatusAsync(_db, [bizNo])).FirstOrDefault();
                if (result is null)
                    error = "국세청 결과를 받지 못했습니다. 잠시 뒤 다시 해 주세요.";
                else
                    // 저장하는 결과의 번호를 조회한 번호로 맞춘다
                    CompanyNtsInfo.Save(_db, result with { BizNo = bizNo }, DateTime.Today);
            }
            catch (Exception ex) { error = "국세청 조회를 하지 못했습니다 — " + ex.Message; }
            finally { if (_companyNtsButton is { IsDisposed: false } b2) { b2.Enabled = true; b2.Text = "국세청 조회"; } }
        }
        // The page may have closed while the lookup ran, so return before touching labels or
        // opening dialogs.
        if (IsDisposed) return error ?? "";
        RefreshCompanyNtsInfo();
        // 조회 결과가 면세사업자면 체크를 켜고, 과세자인데 체크가 켜져 있으면 문구로 알린다
        if (error is null && showErrors)
        {
            // Runs only on the button path. The test path never switches the box or shows boxes.
            var ntsTax = _db.GetSetting("company.nts_tax_type", "").Trim();
            if (ntsTax == "면세사업자" && !_companyExempt.Checked)
                _companyExempt.Checked = true; // CheckedChanged로 지난 매출 줄도 묻는다
            else if ((ntsTax is "일반과세자" or "간이과세자") && _companyExempt.Checked)
                MessageBox.Show(this,
                    $"국세청 확인 결과 {ntsTax}입니다. 아래 '면세사업자' 체크가 켜져 있습니다 — 맞는지 확인해 주세요.",
                    "국세청 조회");
        }
        if (error is not null && showErrors)
            MessageBox.Show(this, error, "국세청 조회", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return error ?? _companyNtsInfo.Text; // [시험 전용] 화면이 보여 주는 그 문구
    }

    /// <summary>[시험 전용] ‘국세청 조회’ 버튼과 같은 경로(오류창 없이 결과 문구 반환)</summary>
    internal Task<string> CheckCompanyNtsForTestAsync() => CheckCompanyNtsAsync(showErrors: false);

    /// <summary>[시험 전용] 화면에 보이는 국세청 조회 결과 문구</summary>
    internal string CompanyNtsInfoForTest => _companyNtsInfo.Text;

    /// <summary>[시험 전용] 회사 정보의 사업자등록번호 입력칸</summary>
    internal void SetCompanyBizNoForTest(string text) => _companyBizNo.Text = text;

    // 행 1개 = [수달 표시 콤보 | 설명 라벨]
    private void AddPetRows(TableLayoutPanel panel, int row)
    {
        var mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160, AccessibleName = "수달 표시" };
        _petMode = mode;
        mode.Items.AddRange(new object[]
        {
            PetSettings.ModeLabel(PetMode.Off),
            PetSettings.ModeLabel(PetMode.Simple),
            PetSettings.ModeLabel(PetMode.Full),
        });
        // This works only while the items are listed in PetMode order, Off, Simple, Full, matching
        // index 0, 1 and 2.
        mode.SelectedIndex = (int)PetSettings.Mode;
        mode.SelectedIndexChanged += (_, _) => PetSettings.SetMode((PetMode)mode.SelectedIndex, "설정 화면"); // 선택 즉시 저장·적용
        AddRow(panel, row, "수달", mode);
        var help = _petSummary = HelpLabel(PetHelpText());
        panel.Controls.Add(help, 0, row + 1);
        panel.SetColumnSpan(help, 2);

        // 설정이 바뀌면 콤보·설명을 맞춘다 — 이미 화면이 지워졌으면 건드리지 않음
        void PetChanged()
        {
            if (mode.IsDisposed) return;
            // Re-setting only when the index differs keeps the save → Changed → set-index loop
            // from running again.
            if (mode.SelectedIndex != (int)PetSettings.Mode)
                mode.SelectedIndex = (int)PetSettings.Mode;
            if (!help.IsDisposed)
                help.Text = PetHelpText();
        }
        PetSettings.Changed += PetChanged; // 다른 곳에서 바뀌어도 화면에 그대로 나오게
        // PetSettings.Changed is static. Without this, the handler would keep reaching controls
        // that have been disposed.
        Disposed += (_, _) => PetSettings.Changed -= PetChanged;
    }

    // 설명 글 뒤에 "지금 설정"을 붙인다
    private static string PetHelpText() =>
        $"전표 저장 시 수달 알림 동작입니다(이 PC에만 즉시 적용 · 우클릭 변경 가능).\n{PetSettings.SummaryText()}";

    /// <summary>[시험 전용] 수달 표시 위치 콤보 상자</summary>
    internal ComboBox PetModeComboForTest => _petMode;

    /// <summary>[시험 전용] 화면에 적힌 지금 설정 문구</summary>
    internal string PetSummaryForTest => _petSummary?.Text ?? "";

    // ---------- 활용 신청 ----------

    // 신청 상태가 바뀌면 화면을 다시 맞춘다 — 화면이 지워지면 신호를 풀고 주기 확인도 멈춘다
    private void HookPilot()
    {
        PilotLink.Changed += OnPilotChanged;
        Disposed += (_, _) =>
        {
            PilotLink.Changed -= OnPilotChanged;
            // The timer stops with the page, so no tick queries a disposed control.
            _pilotTimer?.Dispose();
        };
    }

    private void RefreshPilotUi()
    {
        if (IsDisposed) return;
        SetSectionVisible(TradeLinkTabTitle, TradeLinkTabVisible);
        // Labels are filled only for tabs that were built. Before that they are not on any panel.
        if (_pilotBuilt) LoadPilotState();
        if (_tradeBuilt) LoadTradeLinkState();
    }

    /// <summary>[설정] 활용 신청 — 기능별 신청·반영 상태와 사용 중지</summary>
    private TabPage MakePilotTab()
    {
        Control StateLine(StandardIconLabel state, Button stop, string feature)
        {
            var p = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            stop.Click += async (_, _) => await StopPilotAsync(feature);
            p.Controls.Add(state);
            p.Controls.Add(stop);
            return p;
        }
        var tab = new TabPage(PilotTabTitle) { AutoScroll = true };
        var panel = FormPanel();
        tab.Controls.Add(panel);
        var lead = HelpLabel("정식 출시 전 기능을 신청해 먼저 사용합니다. 판매처 승인 후 재시작 없이 반영됩니다.");
        lead.Margin = new Padding(0, 0, 0, 8);
        panel.Controls.Add(lead, 0, 0);
        panel.SetColumnSpan(lead, 2);
        AddRow(panel, 1, "거래처 명세서·공동구매", StateLine(_pilotXdocState, _pilotXdocStop, "xdoc"));
        var xdocDesc = HelpLabel("· 바로장부 매장 간 전자 명세서 송수신 및 공동구매 (정품 인증·사업자 확인 매장 전용)");
        xdocDesc.Margin = new Padding(0, 0, 0, 10);
        panel.Controls.Add(xdocDesc, 1, 2);
        AddRow(panel, 3, "밖에서 장부 보기", StateLine(_pilotRelayState, _pilotRelayStop, "relay"));
        var relayDesc = HelpLabel("· 외부(LTE)에서 휴대폰으로 요약·미수·거래내역 열람 전용 (서버에 장부 미저장 · 메인 PC 실행 필요)");
        relayDesc.Margin = new Padding(0, 0, 0, 10);
        panel.Controls.Add(relayDesc, 1, 4);
        var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        _pilotApply.Click += (_, _) =>
        {
            if (PilotConsentDialog.Show(FindForm(), _db)) LoadPilotState();
        };
        var refreshBtn = UiHelpers.SoftButton("상태 새로고침");
        refreshBtn.Click += async (_, _) => await RunPilotAsync(() => PilotLink.RefreshAsync(_db));
        actions.Controls.Add(_pilotApply);
        actions.Controls.Add(refreshBtn);
        AddRow(panel, 5, "신청", actions);
        panel.Controls.Add(_pilotNote, 1, 6);
        _pilotBuilt = true;
        LoadPilotState();
        // 신청 상태를 주기적으로 확인 — 화면이 열려 있는 동안만 도는 탭 안 주기 작업
        _pilotTimer = new System.Windows.Forms.Timer { Interval = (int)PilotLink.PagePollEvery.TotalMilliseconds };
        _pilotTimer.Tick += async (_, _) =>
        {
            // 화면이 보이고 정품 인증(라이선스)이 있을 때만 확인한다
            if (Visible && !IsDisposed && WeatherService.HasLicense(_db))
                await RunPilotAsync(() => PilotLink.RefreshAsync(_db), quiet: true);
        };
        _pilotTimer.Start();
        // Check once right away, rather than waiting a full interval. Errors land on the note line
        // because the call is quiet.
        if (WeatherService.HasLicense(_db))
            _ = RunPilotAsync(() => PilotLink.RefreshAsync(_db), quiet: true);
        return tab;
    }

    private void LoadPilotState()
    {
        void Paint(string feature, StandardIconLabel state, Button stop)
        {
            var s = PilotLink.Status(_db, feature);
            var legacy = PilotLink.Legacy(_db, feature); // 판매처가 지정한 기능
            // Any status other than the four known ones gets no icon, the plain text and the
            // secondary colour.
            state.Text = (s == "approved" ? "✔ " : s == "requested" ? "⏳ " : s is "rejected" or "revoked" ? "⚠ " : "")
                + PilotLink.StatusText(s) + (legacy && s == "approved" ? " (판매처 지정)" : "");
            state.ForeColor = s == "approved" ? UiTheme.Success : s == "requested" ? UiTheme.WarningDark
                : s is "rejected" or "revoked" ? UiTheme.Danger : UiTheme.TextSecondary;
            stop.Text = s == "approved" ? "사용 중지" : "신청 취소";
            // Stop shows only for a request or approval the user made. For example, an approved
            // status assigned by the vendor keeps it hidden.
            stop.Visible = s is "requested" or "approved" && !legacy; // 판매처 지정은 여기서 끄지 않음
            // 시험 기간에 열린 매장은 신청 없이 [거래처 연결]에서 켠다
            if (feature == "xdoc" && s == "approved" && !legacy && PilotLink.XdocOpen(_db))
            {
                state.Text = "✔ 시험 기간 무료 — 신청 없이 [거래처 연결]에서 켭니다";
                stop.Visible = false;
            }
        }
        Paint("xdoc", _pilotXdocState, _pilotXdocStop);
        Paint("relay", _pilotRelayState, _pilotRelayStop);
        var hasLicense = WeatherService.HasLicense(_db);
        // Apply is enabled only with a licence and at least one feature still open to request.
        // With both features requested or approved it stays off.
        _pilotApply.Enabled = hasLicense && PilotLink.Features.Any(f =>
        {
            var ss = PilotLink.Status(_db, f);
            return ss != "requested" && ss != "approved";
        });
        _pilotNote.Text = !hasLicense
            ? "정품 인증(라이선스)이 있는 PC에서 신청할 수 있습니다."
            : PilotLink.Features.Any(f => PilotLink.Status(_db, f) == "requested")
                ? "판매처가 확인 중입니다. 승인되면 이 화면이 열려 있는 동안 몇 분 안에, 아니면 다음에 켤 때 바로 반영됩니다."
                : "";
        _pilotNote.ForeColor = UiTheme.TextSecondary;
    }

    /// <summary>사용 중지·신청 취소 — 확인을 받고 신청을 거둔다. 밖에서 장부 보기를 끄면 켜 둔 연결도 끈다</summary>
    private async Task StopPilotAsync(string feature)
    {
        // Read the status before withdrawing, because the relay shutdown below depends on whether
        // it was approved before the withdrawal.
        var approved = PilotLink.Status(_db, feature) == "approved";
        var title = PilotLink.FeatureTitle(feature);
        var effect = feature == "xdoc" && approved
            ? "\n거래처 명세서 보내기·받기가 모두 꺼지고, 아직 전달되지 않은 명세서는 서버에서 바로 삭제합니다."
            : feature == "relay" && approved ? "\n폰에서 밖에서 장부 보기가 바로 막힙니다." : "";
        // The default button is No, so pressing Enter does not stop the feature.
        if (!SuppressPilotPromptsForTest
            && MessageBox.Show(FindForm(),
                $"'{title}' {(approved ? "사용을 중지" : "신청을 취소")}할까요?{effect}\n나중에 다시 신청할 수 있습니다.",
                PilotTabTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        await RunPilotAsync(() => PilotLink.WithdrawAsync(_db, feature));
        // The relay is switched off only if it was approved and is on. This runs after the
        // withdrawal and is quiet, so a failure goes to the note line.
        if (feature == "relay" && approved && _db.GetSetting("relay.enabled", "") == "1")
            await RunPilotAsync(async () => { await RelayLink.SetEnabledAsync(_db, false); }, quiet: true);
    }

    /// <summary>신청 관련 작업을 실행하고 화면을 다시 맞춘다 — 조용히 할 때는 오류를 안내 줄에 적는다</summary>
    private async Task RunPilotAsync(Func<Task> action, bool quiet = false)
    {
        UseWaitCursor = true;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // The quiet path returns here and skips the refresh at the end. LoadPilotState clears
            // _pilotNote when no request is pending, which would erase the warning just written.
            if (quiet || SuppressPilotPromptsForTest)
            {
                _pilotNote.Text = "⚠ " + ex.Message;
                _pilotNote.ForeColor = UiTheme.WarningDark;
                return;
            }
            MessageBox.Show(FindForm(), ex.Message, PilotTabTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            UseWaitCursor = false;
        }
        // The page can be disposed during the await. The refresh runs after a shown error box too,
        // but not after a quiet error.
        if (!IsDisposed) RefreshPilotUi();
    }

    /// <summary>[시험 전용] 거래처 명세서 상태 문구</summary>
    internal string PilotXdocStateForTest => _pilotXdocState.Text;

    /// <summary>[시험 전용] 밖에서 장부 보기 상태 문구</summary>
    internal string PilotRelayStateForTest => _pilotRelayState.Text;

    /// <summary>[시험 전용] 신청 버튼을 누를 수 있는지</summary>
    internal bool PilotApplyEnabledForTest => _pilotApply.Enabled;

    /// <summary>[시험 전용] 거래처 명세서 중지 버튼이 보이는지</summary>
    internal bool PilotXdocStopVisibleForTest => _pilotXdocStop.Visible;

    /// <summary>[시험 전용] 사용 중지·신청 취소 버튼과 같은 경로</summary>
    internal Task StopPilotForTest(string feature) => StopPilotAsync(feature);

    /// <summary>[시험 전용] 주기 확인과 같은 경로</summary>
    internal Task PollPilotForTest() => RunPilotAsync(() => PilotLink.RefreshAsync(_db), quiet: true);

    /// <summary>[설정] 보안 — 시작 시 로그인과 관리자 비밀번호</summary>
    private TabPage MakeSecurityTab()
    {
        var tab = new TabPage(SecurityTabTitle);
        var panel = FormPanel();
        tab.Controls.Add(panel);
        // AutoCheck is off, so a click never flips the box by itself. The box shows only what
        // SetLoginRequired returns, and a cancelled dialog leaves it unchanged.
        _loginRequired = new CheckBox
        {
            Text = "프로그램 시작할 때 로그인(비밀번호) 묻기 (체크 즉시 적용)",
            AutoSize = true, AutoCheck = false,
            Checked = UserService.LoginRequired(_db), Padding = new(0, 6, 0, 0),
        };
        var login = _loginRequired;
        login.Click += (_, _) =>
        {
            // The desired state is the opposite of what is shown now.
            login.Checked = SetLoginRequired(FindForm() ?? (IWin32Window)this, _db, !login.Checked);
            RefreshAdminPasswordState(); // 처음 켤 때 정한 비밀번호가 화면에 바로 나오게
        };
        AddRow(panel, 0, "시작 시 로그인", login);
        panel.Controls.Add(HelpLabel(
            "· 기본 꺼짐: 실행 시 바로 열림 / 켜짐: 실행할 때마다 관리자 비밀번호 확인 (공용 PC 권장)\n" +
            "· 로그인 사용 여부와 관계없이 완전 삭제·복원·마감 해제 시에는 항상 관리자 비밀번호를 확인합니다."), 0, 1);
        // This is the help label that was just added at column 0, row 1.
        panel.SetColumnSpan(panel.GetControlFromPosition(0, 1), 2);
        var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        var changeBtn = UiHelpers.PrimaryButton("관리자 비밀번호 변경");
        changeBtn.Click += (_, _) =>
        {
            if (ChangeAdminPassword(FindForm() ?? (IWin32Window)this, _db))
                MessageBox.Show(FindForm(), "관리자 비밀번호를 새로 정했습니다.\n" +
                    "정한 비밀번호는 꼭 따로 적어 두세요.",
                    "관리자 비밀번호", MessageBoxButtons.OK, MessageBoxIcon.Information);
            RefreshAdminPasswordState();
        };
        actions.Controls.Add(changeBtn);
        // 비밀번호가 정해져 있는지 표시한다(비밀번호 자체는 보여 주지 않음)
        _adminPasswordState = new StandardIconLabel
        {
            AutoSize = true, Padding = new(10, 9, 0, 0), Font = new("맑은 고딕", 9f, FontStyle.Bold),
        };
        actions.Controls.Add(_adminPasswordState);
        AddRow(panel, 2, "관리자 비밀번호", actions);
        RefreshAdminPasswordState();
        panel.Controls.Add(HelpLabel(
            "· 분실 시 비밀번호 입력 창의 [비밀번호를 잊었어요]를 누르고 고객센터에서 1회용 초기화 코드를 받으세요."), 0, 3);
        panel.SetColumnSpan(panel.GetControlFromPosition(0, 3), 2);
        return tab;
    }

    /// <summary>관리자 비밀번호가 정해져 있는지 화면에 적고, 시작 시 로그인 체크를 저장값에 맞춘다.
    /// 값 자체는 보여 주지 않는다</summary>
    private void RefreshAdminPasswordState()
    {
        // Returns if the security tab has not been built yet.
        if (_adminPasswordState is null) return;
        var has = UserService.HasRealAdmin(_db);
        _adminPasswordState.Text = has ? "정해져 있음" : "아직 정하지 않음 — 처음 지울 때 정합니다";
        _adminPasswordState.ForeColor = has ? UiTheme.Success : UiTheme.TextMuted;
        // Keeps the login box in step with the stored setting after a password dialog.
        if (_loginRequired is not null) _loginRequired.Checked = UserService.LoginRequired(_db);
    }

    // 시작 시 로그인 켜기·끄기 — 바뀐 뒤의 상태를 돌려준다
    internal static bool SetLoginRequired(IWin32Window owner, AppDb db, bool want)
    {
        var cur = UserService.LoginRequired(db);
        // Asking for the current state again is a no-op and opens no dialog.
        if (want == cur) return cur;
        if (want)
        {
            // 관리자 비밀번호가 없으면 켜기 전에 여기서 정한다
            if (!UserService.HasRealAdmin(db) && !ChangeAdminPasswordDialog.Run(db, UserService.AdminAccount(db),
                    PasswordDialogMode.FirstSet, "시작할 때 로그인을 물으려면 관리자 비밀번호가 있어야 합니다.", owner))
                return false;
            db.SaveSetting("login.required", "1");
            db.LogActivity("설정", "시작 시 로그인", "시작 시 로그인 묻기를 사용함");
            // Returns the stored value read back, not an assumed true.
            return UserService.LoginRequired(db);
        }
        // Turning login off needs admin confirmation. If it fails, login stays on and true is
        // returned.
        if (!AdminPasswordDialog.Confirm(owner, db, "시작 시 로그인 묻기를 사용 안 합니다."))
            return true;
        db.SaveSetting("login.required", "0");
        db.LogActivity("설정", "시작 시 로그인", "시작 시 로그인 묻기를 사용 안 함");
        return false;
    }

    internal static bool ChangeAdminPassword(IWin32Window owner, AppDb db)
    {
        // 아직 정하지 않았으면 처음 정하기, 정해져 있으면 지금 비밀번호로 확인한 그 관리자의 비밀번호를 바꾼다
        if (!UserService.HasRealAdmin(db))
            return ChangeAdminPasswordDialog.Run(db, UserService.AdminAccount(db),
                PasswordDialogMode.FirstSet, null, owner);
        // The password changed is that of the admin who confirmed, which is not always the default
        // admin account.
        var who = AdminPasswordDialog.ConfirmWho(owner, db,
            "관리자 비밀번호를 바꿉니다. 지금 비밀번호를 먼저 확인합니다.");
        if (who is null) return false;
        return ChangeAdminPasswordDialog.Run(db, who, PasswordDialogMode.Change, null, owner);
    }

    /// <summary>[설정] 신고 사이트 계정</summary>
    private TabPage MakeSiteAccountsTab() => new(SiteAccountsTabTitle)
    {
        Controls = { new SiteAccountsPanel(_db, null) { Dock = DockStyle.Fill } },
    };
}
