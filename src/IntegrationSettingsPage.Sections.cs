/*
 * This part of the settings page builds one TabPage per integration section, each through
 * SectionPage with AddRow and AddHelp rows, plus a few shared helpers. Some controls save as soon
 * as they change (arrival sound, startup options, the data key button, remote consent, every
 * trade-link action), while others only feed the page's save. The statement balance and shipper
 * boxes each keep a loaded copy of their value, so outside changes are reloaded only into boxes
 * the user has not touched. The trade-link tab is redrawn from stored state by LoadTradeLinkState.
 * While it runs, _tradeLoading is set so control events it causes do not call the server, and
 * _tradeBuilt makes it do nothing until the tab exists.
 */
namespace JalvaTec;

// 환경설정 — PC 여러 대·모바일 공유·PDA·공공데이터·국세청·사용통계·원격지원·프로그램 시작·업데이트·거래처 연결 칸과
// 칸끼리 쓰는 도우미(변경 확인·칸 숨김·명세서 잔액 설정·도착 알림 소리).
internal sealed partial class IntegrationSettingsPage
{
    // ---- 도우미 ----

    /// <summary>사업자 정보 칸이 화면을 읽은 때(스냅샷)와 달라졌는지.</summary>
    private bool ChangedFromSnapshot(string key) =>
        CompanyValuesFromControls().GetValueOrDefault(key, "") != _companySnapshot.GetValueOrDefault(key, "");

    /// <summary>왼쪽 메뉴에서 한 칸을 보이거나 숨긴다.</summary>
    private void SetSectionVisible(string title, bool visible)
    {
        // HashSet Add and Remove return whether the set changed, so the filter is only re-applied
        // when a section really changed. For example, hiding a section that is already hidden
        // makes Add return false and nothing refreshes.
        var changed = visible ? _hiddenSections.Remove(title) : _hiddenSections.Add(title);
        if (changed) _applySectionFilter?.Invoke();
    }

    /// <summary>
    /// Both row builders return the existing checkbox fields, so loading and saving act on the same
    /// controls that are shown.
    /// </summary>
    private Control MakeStatementBalanceRow() => _statementPrintBalance;

    private Control MakeStatementShipperRow() => _statementPrintShipper;

    private void LoadStatementBalanceSetting()
    {
        _statementPrintBalance.Checked = StatementBalanceSettings.GlobalOn(_db);
        // The loaded values act as a baseline for telling user edits apart from outside changes.
        _statementPrintBalanceLoaded = _statementPrintBalance.Checked;
        _statementPrintShipper.Checked = ShipperPrintSettings.On(_db);
        _statementPrintShipperLoaded = _statementPrintShipper.Checked;
    }

    private void SaveStatementBalanceSetting()
    {
        StatementBalanceSettings.SetGlobal(_db, _statementPrintBalance.Checked);
        ShipperPrintSettings.Set(_db, _statementPrintShipper.Checked);
        // Reading back after the save resets the baselines, so both boxes count as unedited again.
        LoadStatementBalanceSetting();
    }

    /// <summary>다른 곳에서 바뀐 값을 — 사용자가 이 화면에서 손대지 않은 칸만 — 다시 읽는다.</summary>
    private void ReloadUneditedStatementBalance()
    {
        // A box that still matches its baseline has not been touched here, so it takes the stored
        // value. For example, loaded true and unchecked by the user gives false ≠ true, and the
        // pending change is kept.
        if (_statementPrintBalanceLoaded == _statementPrintBalance.Checked)
        {
            _statementPrintBalance.Checked = StatementBalanceSettings.GlobalOn(_db);
            _statementPrintBalanceLoaded = _statementPrintBalance.Checked;
        }
        if (_statementPrintShipperLoaded == _statementPrintShipper.Checked)
        {
            _statementPrintShipper.Checked = ShipperPrintSettings.On(_db);
            _statementPrintShipperLoaded = _statementPrintShipper.Checked;
        }
    }

    /// <summary>새 주문·사진이 도착했을 때의 소리 — 켜기와 소리 고르기(고르면 바로 들려준다). 이 PC에만 즉시 저장.</summary>
    private void AddArrivalSoundRows(TableLayoutPanel layout, int row)
    {
        _soundOn = new CheckBox { Text = "새 주문·사진이 오면 소리로 알리기", AutoSize = true, Checked = ArrivalSound.IsOn(_db), Padding = new Padding(0, 6, 0, 0) };
        _soundPick = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        foreach (var c in ArrivalSound.Choices) _soundPick.Items.Add(ArrivalSound.Label(c));
        // While the sound is off, the last sound used is shown, so turning it back on keeps the
        // earlier pick.
        var current = ArrivalSound.IsOn(_db) ? ArrivalSound.Choice(_db) : ArrivalSound.LastChoice(_db);
        // An unknown stored choice gives IndexOf -1, which is clamped to the first sound. This
        // runs before the handlers are attached, so building the tab plays nothing.
        _soundPick.SelectedIndex = Math.Max(0, Array.IndexOf(ArrivalSound.Choices, current));
        _soundPick.Enabled = _soundOn.Checked;
        // Clamped the same way, in case nothing is selected.
        string Selected() => ArrivalSound.Choices[Math.Max(0, _soundPick.SelectedIndex)];
        // Toggling saves at once with the current pick, and the picker is enabled only while the
        // sound is on.
        _soundOn.CheckedChanged += (_, _) => { _soundPick.Enabled = _soundOn.Checked; ArrivalSound.Set(_db, _soundOn.Checked, Selected()); };
        _soundPick.SelectedIndexChanged += (_, _) => { ArrivalSound.Set(_db, _soundOn.Checked, Selected()); ArrivalSound.Play(Selected()); };
        var preview = UiHelpers.SoftButton("▶ 들어 보기");
        preview.Click += (_, _) => ArrivalSound.Play(Selected());
        var pickRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        pickRow.Controls.AddRange(new Control[] { _soundPick, preview });
        // This section takes two rows, row and row + 1.
        AddRow(layout, row, "도착 알림 소리", _soundOn);
        AddRow(layout, row + 1, "소리", pickRow);
    }

    private static TabPage SectionPage(string title, out TableLayoutPanel form)
    {
        var page = new TabPage(title) { AutoScroll = true };
        form = FormPanel();
        page.Controls.Add(form);
        return page;
    }

    private static void AddHelp(TableLayoutPanel form, int row, string text)
    {
        var help = HelpLabel(text);
        form.Controls.Add(help, 0, row);
        // Help text spans both the label and value columns.
        form.SetColumnSpan(help, 2);
    }

    // ---- PC 여러 대 ----

    private TabPage MakeLanTab()
    {
        var page = SectionPage(LanTabTitle, out var form);
        var state = new StandardIconLabel { AutoSize = true, MaximumSize = new Size(640, 0) };
        // Reads LanConfig.Current on each call, so calling it again after the dialog shows the new
        // role.
        void Show()
        {
            var lan = LanConfig.Current;
            state.Text = lan.Role switch
            {
                LanRole.Main => "메인 컴 — 이 PC의 장부를 서브 컴과 함께 씁니다.",
                LanRole.Sub => $"서브 컴 — 메인 컴 {lan.MainName} ({lan.MainHost}) 장부를 씁니다. 연결: {lan.ConnectedAt}",
                _ => "혼자 씀 — 장부가 이 PC에만 있습니다.",
            };
        }
        Show();
        var open = UiHelpers.PrimaryButton("🔗 여러 대 연결…");
        open.Click += (_, _) => { LanSetupDialog.ShowAndHandle(FindForm(), _db, true, false); Show(); };
        AddRow(form, 0, "지금 상태", state);
        AddRow(form, 1, "연결", open);
        AddHelp(form, 2, "· 메인 컴: 장부를 두는 PC입니다. [여러 대 연결]에서 메인 컴으로 정한 뒤 [연결 번호 만들기]를 누릅니다.\n" +
                         "· 서브 컴: 같은 공유기에 있는 다른 PC에서 그 6자리 번호를 넣으면 메인 컴 장부를 함께 씁니다.\n" +
                         "· 역할이 바뀌면 바로장부를 다시 시작합니다.");
        return page;
    }

    // ---- 모바일 공유(웹 공유·중앙 서버) ----

    private TabPage MakeApiTab()
    {
        var page = SectionPage("모바일 공유", out var form);
        AddRow(form, 0, "웹 공유", _apiEnabled);
        AddRow(form, 1, "포트", _apiPort);
        AddRow(form, 2, "사장님 PIN", _webOwnerPin);
        AddRow(form, 3, "지금 상태", _serverState);
        AddRow(form, 4, "중앙 서버", _centralEnabled);
        AddRow(form, 5, "서버 주소", _centralBase);
        AddRow(form, 6, "발행키", _centralSecret);
        var issue = UiHelpers.SoftButton("발행키 발급");
        // The button is disabled while registration is pending so it cannot start a second
        // request. The finally re-enables it unless the tab was disposed in the meantime.
        issue.Click += async (_, _) =>
        {
            issue.Enabled = false;
            try
            {
                var (ok, message) = await CentralPublisher.EnsureRegisteredAsync(_db, true, 15);
                _centralKeyState.Text = message;
                // The returned message is shown in the success or danger color, depending on ok.
                _centralKeyState.ForeColor = ok ? UiTheme.Success : UiTheme.DangerDark;
            }
            finally { if (!issue.IsDisposed) issue.Enabled = true; }
        };
        var keyRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        keyRow.Controls.AddRange(new Control[] { issue, _centralKeyState });
        AddRow(form, 7, "이 PC 등록", keyRow);
        AddHelp(form, 8, "· 웹 공유: 같은 와이파이의 폰에서 이 PC 장부를 봅니다(PIN 필요). 바꾼 뒤 [설정 저장].\n" +
                         "· 중앙 서버: 명세서 QR·폰 사진 받기·거래처 명세서를 주고받을 때 씁니다.");
        // Fills the server status label before the tab is first shown.
        UpdateServerState();
        return page;
    }

    // ---- PDA 연결 ----

    private TabPage MakeHhtTab()
    {
        var page = SectionPage(HhtTabTitle, out var form);
        // The PDA controls are created only here, so these fields stay unset until this tab is
        // built.
        _hhtState = new StandardIconLabel { AutoSize = true, MaximumSize = new Size(640, 0) };
        _hhtAddress = new StandardIconLabel { AutoSize = true };
        _hhtCode = new StandardIconLabel { AutoSize = true, Font = new Font("맑은 고딕", 16f, FontStyle.Bold) };
        _hhtPairQr = new PictureBox { Size = new Size(160, 160), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
        _hhtApkQr = new PictureBox { Size = new Size(120, 120), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White, Visible = false };
        _hhtApkNote = new StandardIconLabel { AutoSize = true, ForeColor = UiTheme.TextSecondary };
        _hhtDevices = new ListView { View = View.Details, FullRowSelect = true, Size = new Size(620, 160) };
        _hhtDevices.Columns.Add("단말", 200);
        _hhtDevices.Columns.Add("마지막 연결", 200);
        AddRow(form, 0, "웹 공유", _hhtState);
        AddRow(form, 1, "접속 주소", _hhtAddress);
        var qrRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        qrRow.Controls.AddRange(new Control[] { _hhtPairQr, _hhtCode });
        // The QR row needs an auto-size row style to fit the 160-pixel picture.
        form.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        form.Controls.Add(new StandardIconLabel { Text = "연결 QR", AutoSize = true, ForeColor = UiTheme.TextSecondary }, 0, 2);
        form.Controls.Add(qrRow, 1, 2);
        AddHelp(form, 3, "PDA(핸디 단말기)는 웹 공유 주소로 이 PC에 붙습니다. [모바일 공유]에서 웹 공유를 켜고 같은 와이파이에 두세요.");
        void Show()
        {
            var running = WebShareService.IsRunning;
            _hhtState.Text = running ? (WebShareService.PhoneReachable ? "실행 중 — PDA 접속 가능" : "실행 중 — 이 PC 전용(PDA 접속 불가)") : "꺼짐 — [모바일 공유]에서 켜 주세요";
            // Green only when sharing runs and phones can reach it; otherwise the warning color.
            _hhtState.ForeColor = running && WebShareService.PhoneReachable ? UiTheme.Success : UiTheme.WarningDark;
            var url = running ? WebShareService.BaseUrl() : "";
            _hhtAddress.Text = url;
            // An existing pairing code is reused; if there is none, a new one is made.
            _hhtCode.Text = running ? "연결번호 " + (HhtPairing.Current is { Length: > 0 } code ? code : HhtPairing.NewCode()) : "";
            // The QR is redrawn only when the address differs from the one last drawn, which is
            // kept in _hhtShownCode. The old bitmap is disposed first, and an empty address leaves
            // the picture blank.
            if (url == _hhtShownCode) return;
            _hhtShownCode = url;
            _hhtPairQr.Image?.Dispose();
            _hhtPairQr.Image = null;
            if (url.Length == 0) return;
            var bmp = new Bitmap(160, 160);
            // A 4-pixel white margin around a 152-pixel code inside the 160-pixel bitmap.
            using (var g = Graphics.FromImage(bmp)) { g.Clear(Color.White); QrRender.Draw(g, new Rectangle(4, 4, 152, 152), url); }
            _hhtPairQr.Image = bmp;
        }
        Show();
        _hhtTimer = new System.Windows.Forms.Timer { Interval = 5000 };
        // Refreshes every 5 seconds, but only while the page is visible and not disposed, so
        // sharing turned on elsewhere appears here.
        _hhtTimer.Tick += (_, _) => { if (!IsDisposed && Visible) Show(); };
        _hhtTimer.Start();
        Disposed += (_, _) => _hhtTimer.Dispose();
        return page;
    }

    // ---- 공공데이터 ----

    private TabPage MakePublicDataTab()
    {
        var page = SectionPage("공공데이터 API", out var form);
        _publicDataShow.CheckedChanged += (_, _) => _publicDataKey.UseSystemPasswordChar = !_publicDataShow.Checked;
        var keyRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        var save = UiHelpers.PrimaryButton("키 저장");
        save.Click += (_, _) =>
        {
            // The key is saved right away, and the state refresh then empties the input box.
            PublicDataSettingsService.SaveApiKey(_db, _publicDataKey.Text);
            ShowPublicDataState();
        };
        keyRow.Controls.AddRange(new Control[] { _publicDataKey, _publicDataShow, save });
        AddRow(form, 0, "인증키(일반)", keyRow);
        AddRow(form, 1, "상태", _publicDataStatus);
        AddHelp(form, 2, "공공데이터포털(data.go.kr)에서 받은 일반 인증키를 넣습니다. 이 PC에만 암호화해 둡니다.");
        ShowPublicDataState();
        return page;
    }

    private void ShowPublicDataState()
    {
        var has = PublicDataSettingsService.HasApiKey(_db);
        // Only a masked hint of the stored key is shown, and the box is cleared so the key is not
        // left in plain view.
        _publicDataStatus.Text = has ? "저장됨 — " + PublicDataSettingsService.MaskHint(PublicDataSettingsService.LoadApiKey(_db)) : "키가 없습니다.";
        _publicDataStatus.ForeColor = has ? UiTheme.Success : UiTheme.TextSecondary;
        _publicDataKey.Text = "";
    }

    // ---- 국세청 / 팝빌 ----

    private TabPage MakeExternalTab()
    {
        var page = SectionPage("국세청 / 팝빌", out var form);
        AddRow(form, 0, "국세청 조회 키", _ntsKey);
        AddHelp(form, 1, PopbillNotice);
        return page;
    }

    // ---- 사용통계 ----

    private TabPage MakeTelemetryTab()
    {
        var page = SectionPage("사용통계", out var form);
        AddRow(form, 0, "프로그램 개선 참여", _telemetryEnabled);
        AddRow(form, 1, "사이트 ID", _telemetryWebsiteId);
        AddRow(form, 2, "통계 서버", _telemetryUrl);
        AddHelp(form, 3, "어떤 화면·기능을 얼마나 쓰는지만 익명으로 보냅니다. 장부 내용(거래·거래처·금액)은 보내지 않습니다. 바꾼 뒤 [설정 저장].");
        return page;
    }

    // ---- 원격지원 ----

    private TabPage MakeRemoteTab()
    {
        var page = SectionPage("원격지원", out var form);
        var state = new StandardIconLabel
        {
            AutoSize = true, MaximumSize = new Size(640, 0),
            Text = RemoteSupport.Available(_db) ? "이 PC에서 원격지원을 받을 수 있습니다." : "이 PC에서는 원격지원 도구를 쓸 수 없습니다(윈도 전용).",
        };
        var open = UiHelpers.PrimaryButton("🛟 원격지원 받기…");
        // With no parent form, the page itself is the dialog owner.
        open.Click += (_, _) => RemoteSupportDialog.Open(FindForm() ?? (IWin32Window)this, _db);
        var forget = UiHelpers.SoftButton("도구 준비 동의 지우기");
        // Clearing remote.consent takes effect at once and makes the next remote session ask
        // again.
        forget.Click += (_, _) => { _db.SaveSetting("remote.consent", ""); state.Text = "다음에 원격지원을 받을 때 다시 묻습니다."; };
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        row.Controls.AddRange(new Control[] { open, forget });
        AddRow(form, 0, "상태", state);
        AddRow(form, 1, "원격지원", row);
        AddHelp(form, 2, "상담원이 연결하면 화면에 [허락] 창이 뜹니다. 사장님이 [허락]을 눌러야만 상담원이 화면을 봅니다.");
        return page;
    }

    // ---- 프로그램 시작 ----

    private TabPage MakeStartupTab()
    {
        var page = SectionPage(StartupTabTitle, out var form);
        _trayAutostart = new CheckBox { Text = TrayAutostartText, AutoSize = true, Checked = TrayMode.Enabled(_db) };
        _trayAutostart.CheckedChanged += (_, _) =>
        {
            // A failed write to the Windows start list keeps the old setting, so the box follows it.
            if (!TrayMode.Set(_db, _trayAutostart.Checked)) _trayAutostart.Checked = TrayMode.Enabled(_db);
        };
        _labelPrinter = new CheckBox
        {
            Text = "이 PC는 라벨출력기로 시작(전체 장부는 --full 로)", AutoSize = true,
            Checked = _db.GetSetting(LabelMode.PcModeKey, "") == "label",
        };
        // Saved as soon as it is clicked: "label" when checked, an empty string otherwise.
        _labelPrinter.CheckedChanged += (_, _) => _db.SaveSetting(LabelMode.PcModeKey, _labelPrinter.Checked ? "label" : "");
        AddRow(form, 0, "숨겨서 켜기", _trayAutostart);
        AddRow(form, 1, "시작 화면", _labelPrinter);
        AddHelp(form, 2, "바꾸면 바로 저장됩니다. 다음에 켤 때부터 적용됩니다.");
        return page;
    }

    // ---- 업데이트 ----

    private TabPage MakeUpdateTab()
    {
        var page = SectionPage("업데이트", out var form);
        var check = UiHelpers.PrimaryButton("지금 업데이트 확인");
        check.Click += async (_, _) => await UpdateService.CheckAsync(FindForm(), _db, false);
        AddRow(form, 0, "지금 판", new StandardIconLabel { Text = AppPaths.Version, AutoSize = true });
        AddRow(form, 1, "업데이트 주소", _updateUrl);
        AddRow(form, 2, "확인", check);
        AddHelp(form, 3, "비워 두면 기본 주소를 봅니다. off 로 적으면 자동 확인을 끕니다. 바꾼 뒤 [설정 저장].");
        return page;
    }

    // ---- 거래처 연결(명세서 주고받기) ----

    private TabPage MakeTradeLinkTab()
    {
        // This tab uses a top-down flow instead of the two-column form, because its parts are
        // shown and hidden as the link state changes.
        var page = new TabPage(TradeLinkTabTitle) { AutoScroll = true };
        var root = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(18) };
        page.Controls.Add(root);
        _tradeTurnOn.Click += async (_, _) => await TurnOnTradeAsync();
        _tradeOff.Click += async (_, _) => await TurnOffTradeAsync();
        // Only the last argument is given, so only that option changes; the others are passed as
        // null.
        _tradeRecvHere.Click += async (_, _) => await RunTrade(() => TradeLink.SetAsync(_db, null, null, null, true));
        _tradeOnBar.Controls.AddRange(new Control[] { _tradeOnLine, _tradeRecvHere, _tradeOff });
        _tradeShare.Columns.Add("거래처", 200);
        _tradeShare.Columns.Add("사업자번호", 120);
        _tradeShare.Columns.Add("상태", 260);
        _tradeShare.SelectedIndexChanged += (_, _) => UpdateTradeShareButtons();
        _tradeAdd.Click += async (_, _) => await AddTradeShareAsync();
        // One button toggles: a blocked row is allowed again, and any other row is blocked.
        _tradeBlock.Click += async (_, _) => await DecideSelectedShareAsync(SelectedShare() is { State: "blocked" } ? "allow" : "block");
        _tradeRemove.Click += async (_, _) => await DecideSelectedShareAsync("reset");
        _tradeRefresh.Click += async (_, _) => await RunTrade(() => TradeLink.RefreshStateAsync(_db));
        var shareButtons = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        shareButtons.Controls.AddRange(new Control[] { _tradeAdd, _tradeBlock, _tradeRemove, _tradeRefresh });
        // The advanced options stay hidden until "더 보기" is clicked.
        _tradeAdvanced = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Visible = false };
        _tradeMode.Items.AddRange(TradeModeItems);
        _tradeMode.SelectedIndexChanged += async (_, _) =>
        {
            // LoadTradeLinkState sets SelectedIndex, and this guard keeps that from being sent as
            // a user change.
            if (_tradeLoading) return;
            var mode = TradeModeValues[Math.Max(0, _tradeMode.SelectedIndex)];
            await RunTrade(() => TradeLink.SetAsync(_db, null, null, mode, null));
        };
        // Each checkbox sends only its own direction and passes null for the other options.
        _tradeReceive.CheckedChanged += async (_, _) => { if (!_tradeLoading) await RunTrade(() => TradeLink.SetAsync(_db, null, _tradeReceive.Checked, null, null)); };
        _tradeSend.CheckedChanged += async (_, _) => { if (!_tradeLoading) await RunTrade(() => TradeLink.SetAsync(_db, _tradeSend.Checked, null, null, null)); };
        _tradeAdvanced.Controls.Add(new StandardIconLabel { Text = "받는 방식", AutoSize = true, Padding = new Padding(0, 6, 8, 0) }, 0, 0);
        _tradeAdvanced.Controls.Add(_tradeMode, 1, 0);
        var dirs = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        dirs.Controls.AddRange(new Control[] { _tradeReceive, _tradeSend });
        _tradeAdvanced.Controls.Add(dirs, 1, 1);
        _tradeMore.Click += (_, _) => { _tradeShowMore = !_tradeShowMore; _tradeAdvanced.Visible = _tradeShowMore; _tradeMore.Text = _tradeShowMore ? "접기" : "더 보기"; };
        _tradeExtraRows = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        _tradeMain.Controls.AddRange(new Control[]
        {
            new StandardIconLabel { Text = TradeShareTitle, AutoSize = true, Font = UiHelpers.HeaderFont, Margin = new Padding(0, 10, 0, 4) },
            _tradeShare, shareButtons, _tradeMore, _tradeAdvanced, _tradeExtraRows,
        });
        root.Controls.AddRange(new Control[] { _tradeStatus, _tradeTurnOn, _tradeOnBar, _tradePending, _tradeMain });
        // Must be set before the first load, because LoadTradeLinkState returns early while it is
        // false.
        _tradeBuilt = true;
        LoadTradeLinkState();
        return page;
    }

    private TradeLink.ShareRow? SelectedShare() =>
        _tradeShare.SelectedItems.Count > 0 ? _tradeShare.SelectedItems[0].Tag as TradeLink.ShareRow : null;

    private void UpdateTradeShareButtons()
    {
        var row = SelectedShare();
        // Both buttons need a selected row, and the block button's caption follows that row's
        // state.
        _tradeBlock.Enabled = _tradeRemove.Enabled = row != null;
        _tradeBlock.Text = row is { State: "blocked" } ? "다시 받기" : "받지 않기";
    }

    /// <summary>저장된 연결 상태로 거래처 연결 칸을 다시 그린다(서버는 부르지 않는다).</summary>
    private void LoadTradeLinkState()
    {
        if (!_tradeBuilt || IsDisposed) return;
        _tradeLoading = true;
        try
        {
            var active = TradeLink.Active(_db);
            // Three states: not allowed for this store, on (with the last error if there is one),
            // or off.
            _tradeStatus.Text = !TradeLink.PilotAllowed(_db)
                ? "이 매장은 아직 거래처 명세서 주고받기를 쓸 수 없습니다([시범 기능]에서 신청)."
                : active ? "켜짐" + (TradeLink.LastError.Length > 0 ? " — 마지막 문제: " + TradeLink.LastError : "") : "꺼짐";
            _tradeStatus.ForeColor = active ? UiTheme.Success : UiTheme.TextSecondary;
            // The turn-on button appears only when the feature is allowed and still off.
            _tradeTurnOn.Visible = TradeLink.PilotAllowed(_db) && !active;
            _tradeOnBar.Visible = active;
            _tradeOnLine.Text = (TradeLink.SendAvailable(_db) ? "보내기 켬" : "보내기 끔") + " · " + (TradeLink.ReceiveOn(_db) ? "받기 켬" : "받기 끔");
            _tradeRecvHere.Visible = active && _db.GetSetting(TradeLink.RecvHereKey, "") != "1";
            _tradeReceive.Checked = TradeLink.ReceiveOn(_db);
            _tradeSend.Checked = TradeLink.SendAvailable(_db);
            // A stored mode that is not in the list maps to the first mode.
            _tradeMode.SelectedIndex = Math.Max(0, Array.IndexOf(TradeModeValues, _db.GetSetting(TradeLink.ModeKey, TradeModeValues[0])));
            _tradeMain.Visible = active;

            // Each pending sender gets a card with allow and block buttons that act on that
            // sender.
            _tradePending.Controls.Clear();
            foreach (var p in TradeLink.PendingSenders(_db))
            {
                var card = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = PendingCardBack, Padding = new Padding(8), Margin = new Padding(0, 4, 0, 4) };
                var text = new StandardIconLabel { Text = $"{p.Name} ({InputFormat.BusinessNumber(p.Biz)})이 명세서를 보내려 합니다", AutoSize = true, Tag = "text", Padding = new Padding(0, 6, 8, 0) };
                var allow = UiHelpers.PrimaryButton("받기");
                var block = UiHelpers.SoftButton("막기");
                // A per-card copy of the peer for the two click lambdas.
                var peer = p.Peer;
                allow.Click += async (_, _) => await RunTrade(() => TradeLink.DecideAsync(_db, "allow", peer, null));
                block.Click += async (_, _) => await RunTrade(() => TradeLink.DecideAsync(_db, "block", peer, null));
                card.Controls.AddRange(new Control[] { text, allow, block });
                _tradePending.Controls.Add(card);
            }

            // BeginUpdate and EndUpdate batch the repaint while the list is refilled.
            _tradeShare.BeginUpdate();
            _tradeShare.Items.Clear();
            foreach (var r in TradeLink.ShareRows(_db))
                _tradeShare.Items.Add(new ListViewItem(new[] { r.Name, InputFormat.BusinessNumber(r.Biz), r.StatusText }) { Tag = r });
            _tradeShare.EndUpdate();
            _tradeExtraRows.Controls.Clear();
            if (_tradeNote.Length > 0)
                _tradeExtraRows.Controls.Add(new StandardIconLabel { Text = _tradeNote, AutoSize = true, MaximumSize = new Size(620, 0), ForeColor = UiTheme.TextSecondary });
            // Refilling the list clears the selection, so the share buttons are updated to match.
            UpdateTradeShareButtons();
        }
        finally { _tradeLoading = false; }
    }

    // ---- 시범 기능 알림 ----

    private void OnPilotChanged(AppDb db)
    {
        // BeginInvoke needs a window handle. It posts RefreshPilotUi to the UI thread, so this
        // handler can be called from any thread.
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(new Action(RefreshPilotUi));
    }
}
