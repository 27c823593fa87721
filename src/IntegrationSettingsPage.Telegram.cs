/*
 * Builds the tab pages of a settings control: screen theme and display options, company details,
 * recommended margins, AI/OCR, and the Telegram bot. Each Make*Tab method creates a TabPage,
 * places controls in it (many are fields of the class, such as _theme or _telegramToken), and
 * wires handlers. Most display options write their value at once through _db or a static store,
 * while the theme choice waits for [설정 저장]. The Telegram tab stacks grouped blocks in one column;
 * its buttons call TelegramService and refresh status labels. The helpers SectionGroup, HintLabel
 * and InfoBanner give those blocks a shared look.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

internal sealed partial class IntegrationSettingsPage : UserControl, IPageActivated
{
    /// <summary>
    /// Exposes the consent box so tests can reach it; MakeAiTab assigns it.
    /// </summary>
    internal AiConsentSettingsBox AiConsentBoxForTest => _aiConsentBox;

    /// <summary>
    /// Places rows at fixed grid indexes (0–3, then 30–33 and 40, with AddPetRows starting at 4 and
    /// AddArrivalSoundRows at 34), so a new row must pick an index those calls and the existing
    /// rows do not use. Several options save on every check change rather than on [설정 저장].
    /// </summary>
    private TabPage MakeThemeTab()
    {
        var page = new TabPage("화면 테마");
        var layout = FormPanel();
        page.Controls.Add(layout);
        // Changing the selection only repaints the swatch; the theme itself is applied after
        // saving and restarting, as the help label says.
        _theme.SelectedIndexChanged += (_, _) => UpdateThemePreview();
        var themeRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        themeRow.Controls.Add(_theme);
        // Paints the swatch in two halves: the left half is the preset accent, and the right half
        // is the accent blended with white by 0.84. Both halves use Width / 2, so at width 61 each
        // half is 30 wide and the last column, x = 60, gets only the silver border.
        _themePreview.Paint += (_, e) =>
        {
            var preset = SelectedTheme();
            using var accent = new SolidBrush(preset.Accent);
            e.Graphics.FillRectangle(accent, 0, 0, _themePreview.Width / 2, _themePreview.Height);
            using var panel = new SolidBrush(UiTheme.Blend(preset.Accent, Color.White, 0.84));
            e.Graphics.FillRectangle(panel, _themePreview.Width / 2, 0, _themePreview.Width / 2, _themePreview.Height);
            e.Graphics.DrawRectangle(Pens.Silver, 0, 0, _themePreview.Width - 1, _themePreview.Height - 1);
        };
        themeRow.Controls.Add(_themePreview);
        AddRow(layout, 0, "전체 색상 테마", themeRow);
        layout.Controls.Add(HelpLabel("[설정 저장] 후 프로그램을 다시 시작하면 전체 화면 색상에 적용됩니다."), 0, 1);
        // GetControlFromPosition returns the help label just added at (0, 1), so it spans both the
        // caption and the input column.
        layout.SetColumnSpan(layout.GetControlFromPosition(0, 1), 2);
        var operatorMode = FeatureAccess.IsOperator(_db);
        // The operator flag is handed to TutorialGuide before it decides whether the bulb rows
        // appear below.
        TutorialGuide.SetOperatorMode(operatorMode);
        if (operatorMode)
        {
            var showBulb = new CheckBox
            {
                Text = "각 화면 오른쪽 위에 💡 도움말 버튼 표시 (체크 즉시 적용)",
                AutoSize = true, Checked = TutorialStore.ShowBulb,
                Padding = new Padding(0, 6, 0, 0)
            };
            // Writes to the shared TutorialStore as soon as the box is toggled, which is why its
            // text says the change applies at once.
            showBulb.CheckedChanged += (_, _) => TutorialStore.ShowBulb = showBulb.Checked;
            // Keeps the checkbox in step when TutorialStore changes elsewhere; the handle and
            // dispose checks skip updates before the control is shown or after it is gone.
            void BulbChanged() { if (showBulb.IsHandleCreated && !showBulb.IsDisposed) showBulb.Checked = TutorialStore.ShowBulb; }
            TutorialStore.Changed += BulbChanged;
            // Unsubscribes when this page is disposed, because TutorialStore.Changed would
            // otherwise keep calling BulbChanged on a dead control.
            Disposed += (_, _) => TutorialStore.Changed -= BulbChanged;
            AddRow(layout, 2, "화면 도움말(💡)", showBulb);
            layout.Controls.Add(HelpLabel("화면별 단계 안내 버튼입니다. 전체 설명서는 [8.시스템 > 09.사용설명서(F1)]에서 확인합니다."), 0, 3);
            layout.SetColumnSpan(layout.GetControlFromPosition(0, 3), 2);
        }
        AddPetRows(layout, 4);
        var classicIcons = new CheckBox
        {
            Text = "툴바 그림을 예전 그림으로 보기 (다시 시작하면 적용)", AutoSize = true,
            Checked = _db.GetSetting("toolbar.icon_style", "") == "classic", Padding = new Padding(0, 6, 0, 0)
        };
        classicIcons.CheckedChanged += (_, _) =>
            _db.SaveSetting("toolbar.icon_style", classicIcons.Checked ? "classic" : "");
        AddRow(layout, 30, "툴바 그림", classicIcons);
        var helpTips = new CheckBox
        {
            Text = "단추·칸에 마우스를 올리면 설명 풍선 보기 (체크 즉시 적용)", AutoSize = true,
            Checked = HelpTips.On, Padding = new Padding(0, 6, 0, 0)
        };
        // Calls HelpTips.Set only when the box differs from the current state, so setting Checked
        // to the value already in effect does not save again.
        helpTips.CheckedChanged += (_, _) => { if (helpTips.Checked != HelpTips.On) HelpTips.Set(_db, helpTips.Checked); };
        AddRow(layout, 31, "풍선 도움말", helpTips);
        var screenMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230 };
        var modeKeys = new[] { "auto", "wide", "compact" };
        screenMode.Items.AddRange(modeKeys.Select(ScreenMode.Label).Cast<object>().ToArray());
        // A stored choice not in modeKeys gives IndexOf −1, and Math.Max turns that into 0, so the
        // box shows "auto".
        screenMode.SelectedIndex = Math.Max(0, Array.IndexOf(modeKeys, ScreenMode.Choice));
        var screenNow = new Label { AutoSize = true, ForeColor = UiTheme.TextMuted,
            Padding = new Padding(8, 7, 0, 0), Text = ScreenMode.Describe() };
        screenMode.SelectedIndexChanged += (_, _) =>
        {
            // Math.Max keeps the index at 0 or above when nothing is selected. The mode is saved
            // right away and the label next to the box is redrawn from ScreenMode.Describe.
            ScreenMode.Set(_db, modeKeys[Math.Max(0, screenMode.SelectedIndex)]);
            screenNow.Text = ScreenMode.Describe();
        };
        var modeRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        modeRow.Controls.Add(screenMode);
        modeRow.Controls.Add(screenNow);
        AddRow(layout, 32, "화면 모드", modeRow);
        layout.Controls.Add(HelpLabel("좁게: 위 그림 행을 낮게, 왼쪽 메뉴·매출 입력 주문 내역·원장 거래처 목록을 접어서 표를 넓게 씁니다. 열려 있는 화면은 닫았다 열면 바뀝니다."), 0, 33);
        // Spans the mode help label placed at row 33 across both columns.
        layout.SetColumnSpan(layout.GetControlFromPosition(0, 33), 2);
        var zoneColors = new CheckBox
        {
            Text = "화면 색 구분 — 단추 회색·표 머리글 진하게·입력 창 구역 색 (다시 시작하면 전체 적용)",
            AutoSize = true, Checked = EntryZoneColors.On(_db), Padding = new Padding(0, 6, 0, 0)
        };
        // 즉시 저장 — 다른 화면 표시를 껐다 켜도 체크가 유지되게(다시 앱은 재시작이 필요)
        zoneColors.CheckedChanged += (_, _) => EntryZoneColors.Set(_db, zoneColors.Checked);
        AddRow(layout, 40, "화면 색 구분", zoneColors);
        AddArrivalSoundRows(layout, 34);
        return page;
    }

    /// <summary>
    /// Clamps the combo index into the preset array: −1 (no selection) gives preset 0, and an index
    /// past the end gives the last preset.
    /// </summary>
    private UiTheme.ThemePreset SelectedTheme()
    {
        var index = Math.Max(0, _theme.SelectedIndex);
        return UiTheme.Presets[Math.Min(index, UiTheme.Presets.Length - 1)];
    }

    private void UpdateThemePreview()
    {
        _themePreview.Invalidate();
    }

    private TabPage MakeCompanyTab()
    {
        // The collection initializer adds the control from BuildCompanySettings as the page's only
        // child.
        return new TabPage("사업자 정보") { Controls = { BuildCompanySettings() } };
    }

    private TabPage MakeMarginTab()
    {
        var page = new TabPage("추천 매출단가");
        // Each call creates a new MarginSettingsControl and replaces the _marginSettings field
        // with it.
        _marginSettings = new MarginSettingsControl(_db);
        page.Controls.Add(_marginSettings);
        return page;
    }

    /// <summary>
    /// Lays out AI rows 0–7 (provider, limits, usage, OCR engine, two keys, help text) and puts the
    /// consent box at row 8.
    /// </summary>
    private TabPage MakeAiTab()
    {
        var page = new TabPage("AI / OCR");
        var layout = FormPanel();
        page.Controls.Add(layout);
        AddRow(layout, 0, "AI 공급자", _aiProvider);
        AddRow(layout, 1, "일일 사용 한도(회분)", _aiDailyLimit);
        AddRow(layout, 2, "월 사용 한도(회분)", _aiMonthlyLimit);
        AddRow(layout, 3, "이번 달 사용량", _aiUsage);
        AddRow(layout, 4, "OCR 엔진", _ocrEngine);
        AddRow(layout, 5, "Gemini API 키", _geminiKey);
        AddRow(layout, 6, "OpenAI API 키", _openAiKey);
        layout.Controls.Add(HelpLabel("· 사용 한도: 0 입력 시 무제한 (무료 체험 중에는 설정 한도의 1/3 적용)\n· 오프라인 모의: 외부 호출·비용 없이 흐름만 시험합니다.\n· 개인 Gemini API 키 저장 시 자동 입력 화면의 AI 스캔에 우선 사용됩니다."), 0, 7);
        layout.SetColumnSpan(layout.GetControlFromPosition(0, 7), 2);
        // Pads RowStyles to eight entries so the AutoSize style added next is the one at index 8,
        // the row the consent box goes in.
        while (layout.RowStyles.Count < 8)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _aiConsentBox = new AiConsentSettingsBox(_db) { Margin = new Padding(0, 12, 0, 0) };
        layout.Controls.Add(_aiConsentBox, 0, 8);
        layout.SetColumnSpan(_aiConsentBox, 2);
        // When the "ai" feature is not open, rows 0–2 and 4–7 are hidden in both columns. Row 3
        // (this month's usage) and the consent box stay visible.
        if (!FeatureAccess.IsOpen(_db, "ai"))
        {
            foreach (var row in new[] { 0, 1, 2, 4, 5, 6, 7 })
            {
                foreach (var column in new[] { 0, 1 })
                {
                    var cell = layout.GetControlFromPosition(column, row);
                    if (cell != null) cell.Visible = false;
                }
            }
        }
        // AutoScroll lets the page scroll when it is shorter than the rows and the consent box.
        page.AutoScroll = true;
        return page;
    }

    private TabPage MakeTelegramTab()
    {
        // TableLayoutPanel은 AutoSize가 표준 배치라 다른 환경(DPI 비율·글꼴 렌더 폭)에서도
        // 분배가 보장됩니다. DockStyle.Fill 컨트롤 안의 FlowLayoutPanel FlowDirection.TopDown+
        // AutoSize 조합은 폭 분배가 환경 의존적이라 대화형 등록 때 우측으로 밀리던 구멍이
        // 있었습니다.
        var page = new TabPage("텔레그램 봇");
        // The outer panel fills the tab and scrolls; the stack inside is top-docked and grows with
        // its blocks, so scrolling starts once they are taller than the tab.
        var outer = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(14), BackColor = UiTheme.PanelBg };
        page.Controls.Add(outer);
        var stack = new TableLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1
        };
        // Adds a row style and then places the block in that new last row, so blocks appear top to
        // bottom in the order AddBlock is called, each with a 12-pixel gap below.
        void AddBlock(Control block)
        {
            block.Dock = DockStyle.Top;
            block.Margin = new Padding(0, 0, 0, 12);
            stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            stack.Controls.Add(block, 0, stack.RowStyles.Count - 1);
        }
        // One column at 100% lets each top-docked block take the full stack width.
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        outer.Controls.Add(stack);
        AddBlock(InfoBanner(
            "📲 텔레그램 자동스캔",
            "휴대폰으로 영수증을 찍어 텔레그램 봇에 보내면 자동 스캔되어 검수함에 쌓입니다."));
        AddBlock(TelegramStepsGroup());
        AddBlock(TelegramTokenGroup());
        AddBlock(TelegramChatIdGroup());
        AddBlock(TelegramRunGroup());
        return page;
    }

    /// <summary>
    /// Builds the setup guide as a two-column table: a 22-pixel bullet column and a text column,
    /// one row per step.
    /// </summary>
    private static GroupBox TelegramStepsGroup()
    {
        var steps = new (string Step, string Body, bool Done)[]
        {
            ("1단계: 텔레그램 설치", "휴대폰 앱스토어에서 '텔레그램' 앱을 설치합니다.", false),
            ("2단계: BotFather 검색", "텔레그램 검색창에 @BotFather 입력 후 파란 체크(✓) 공식 계정을 선택합니다.", false),
            ("3단계: 봇 만들기", "/newbot 입력 → 봇 이름 입력 → bot으로 끝나는 영문 ID 입력 후 발급된 토큰을 복사합니다.", false),
            ("4단계: 토큰 입력", "복사한 토큰을 아래 [봇 토큰] 칸에 붙여넣고 [연결 테스트]를 누릅니다.", false),
            ("5단계: 채팅 ID 등록 (선택)", "만든 봇에 /start 전송 후 [자동 가져오기]를 누릅니다. (일일마감 요약 발송용 · 사진 수신만 쓰면 생략)", false),
            ("완료!", "[텔레그램 봇 활성화] 체크 → [설정 저장] → [▶ 수신 시작]을 누르면 완료됩니다.", true),
        };
        var box = SectionGroup("📖 텔레그램 봇 만들기 (5분이면 완료!)");
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 22));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var row = 0;
        foreach (var (step, body, done) in steps)
        {
            // The final "done" step gets the success color for both its bullet and its title;
            // other steps get a blue bullet and a strong title color.
            var color = done ? UiTheme.Success : Color.FromArgb(37, 99, 235);
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(new StandardIconLabel
            {
                Text = "●",
                AutoSize = true,
                ForeColor = color,
                Font = new Font("맑은 고딕", 9F),
                Margin = new Padding(0, 4, 0, 0)
            }, 0, row);
            var stepPanel = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Margin = new Padding(0, 0, 0, 10)
            };
            stepPanel.Controls.Add(new StandardIconLabel
            {
                Text = step,
                AutoSize = true,
                Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold),
                ForeColor = done ? color : UiTheme.TextStrong,
                Margin = new Padding(0, 2, 0, 0)
            });
            stepPanel.Controls.Add(new StandardIconLabel
            {
                Text = body,
                AutoSize = true,
                MaximumSize = new Size(880, 0),
                Font = UiHelpers.BaseFont,
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 3, 0, 0)
            });
            table.Controls.Add(stepPanel, 1, row);
            row++;
        }
        box.Controls.Add(table);
        return box;
    }

    /// <summary>
    /// Groups the token box with a show-token toggle, a connection-test button and the status label
    /// that the test fills.
    /// </summary>
    private GroupBox TelegramTokenGroup()
    {
        var group = SectionGroup("🔑 봇 토큰");
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false
        };
        var tokenRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        tokenRow.Controls.Add(new StandardIconLabel { Text = "봇 토큰:", AutoSize = true, Font = UiHelpers.BaseFont, Margin = new Padding(0, 7, 6, 0) });
        tokenRow.Controls.Add(_telegramToken);
        panel.Controls.Add(tokenRow);
        // Checking the box shows the token in clear text by turning password masking off.
        _telegramShowToken.CheckedChanged += (_, _) =>
            _telegramToken.UseSystemPasswordChar = !_telegramShowToken.Checked;
        var testRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(52, 2, 0, 0) };
        testRow.Controls.Add(_telegramShowToken);
        var testButton = UiHelpers.SoftButton("🔗 연결 테스트");
        testButton.Margin = new Padding(14, 0, 0, 0);
        // The async lambda awaits the test so the status label updates after the reply, without
        // blocking the UI thread.
        testButton.Click += async (_, _) => await TestTelegramTokenAsync();
        testRow.Controls.Add(testButton);
        testRow.Controls.Add(_telegramStatus);
        panel.Controls.Add(testRow);
        panel.Controls.Add(HintLabel("구버전 프로그램과 같은 봇을 동시에 켜 두면 수신이 겹칩니다. 함께 쓸 때는 @BotFather에서 새 봇을 하나 더 만드세요."));
        group.Controls.Add(panel);
        return group;
    }

    /// <summary>
    /// Groups the chat ID box with a button that looks up the ID from the bot and a status label.
    /// </summary>
    private GroupBox TelegramChatIdGroup()
    {
        var group = SectionGroup("💬 채팅 ID (선택)");
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false
        };
        var idRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        idRow.Controls.Add(new StandardIconLabel { Text = "채팅 ID:", AutoSize = true, Font = UiHelpers.BaseFont, Margin = new Padding(0, 7, 6, 0) });
        idRow.Controls.Add(_telegramChatId);
        var fetchButton = UiHelpers.SoftButton("📥 자동 가져오기");
        fetchButton.Margin = new Padding(8, 0, 0, 0);
        fetchButton.Click += async (_, _) => await FetchTelegramChatIdAsync();
        idRow.Controls.Add(fetchButton);
        idRow.Controls.Add(_telegramChatStatus);
        panel.Controls.Add(idRow);
        panel.Controls.Add(HintLabel("일일마감 [텔레그램으로 요약 보내기]에 쓰이며, 넣어 두면 봇은 이 채팅에서 온 사진·글만 받습니다. 비워 두어도 사진은 받습니다."));
        group.Controls.Add(panel);
        return group;
    }

    private GroupBox TelegramRunGroup()
    {
        var group = SectionGroup("▶ 사진 수신");
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false
        };
        // The enable checkbox is the field SaveSettings reads; it sits above the start and stop
        // buttons.
        _telegramEnabled.Margin = new Padding(0, 0, 0, 8);
        panel.Controls.Add(_telegramEnabled);
        var runRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        var startButton = UiHelpers.PrimaryButton("▶ 수신 시작");
        startButton.Click += (_, _) =>
        {
            // Saves first so StartIfEnabled reads the current checkbox and token from _db rather
            // than older stored values.
            SaveSettings();
            TelegramService.StartIfEnabled(_db);
            UpdateTelegramRunState();
            // The message depends on IsRunning after the start call, so an unchecked enable box or
            // a bad token shows the failure text.
            MessageBox.Show(this,
                TelegramService.IsRunning
                    ? "텔레그램 사진 수신을 시작했습니다. 봇에게 영수증 사진을 보내보세요."
                    : "수신을 시작하지 못했습니다. [텔레그램 봇 활성화] 체크와 봇 토큰을 확인하세요.",
                "텔레그램 수신");
        };
        var stopButton = UiHelpers.SoftButton("⏹ 수신 중지");
        stopButton.Margin = new Padding(8, 0, 0, 0);
        stopButton.Click += (_, _) =>
        {
            TelegramService.Stop();
            UpdateTelegramRunState();
            MessageBox.Show(this, "텔레그램 수신을 중지했습니다.", "텔레그램 수신");
        };
        runRow.Controls.Add(startButton);
        runRow.Controls.Add(stopButton);
        runRow.Controls.Add(_telegramRunState);
        panel.Controls.Add(runRow);
        panel.Controls.Add(HintLabel("수신된 사진은 영수증철과 매입·매출 입력(자동) 검수함에 대기 상태로 저장됩니다."));
        group.Controls.Add(panel);
        // Sets the state label once while building, so the tab shows the service state before any
        // button is pressed.
        UpdateTelegramRunState();
        return group;
    }

    /// <summary>
    /// Derives both the text and the color from TelegramService.IsRunning each time it is called;
    /// nothing here caches that state.
    /// </summary>
    private void UpdateTelegramRunState()
    {
        _telegramRunState.Text = TelegramService.IsRunning ? "수신 중 — 봇에 사진을 보내면 접수됩니다" : "중지됨";
        _telegramRunState.ForeColor = TelegramService.IsRunning ? UiTheme.Success : UiTheme.TextMuted;
    }

    /// <summary>
    /// Tests the token as currently typed, not the saved one. On failure the label shows only the
    /// first line of the message, e.g. "A\nB" gives "⚠ A", and the dialog shows all of it.
    /// </summary>
    private async Task TestTelegramTokenAsync()
    {
        _telegramStatus.Text = "확인 중...";
        _telegramStatus.ForeColor = UiTheme.TextMuted;
        var (ok, message) = await TelegramService.GetMeAsync(_telegramToken.Text);
        _telegramStatus.Text = ok ? "✅ 연결 성공 — " + message : "⚠ " + message.Split('\n')[0];
        _telegramStatus.ForeColor = ok ? UiTheme.Success : UiTheme.Danger;
        if (!ok)
        {
            MessageBox.Show(this, message, "연결 테스트", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Uses the typed token as well. On success the returned message is the chat ID; it goes into
    /// the box but is only stored when [설정 저장] is pressed, as the status text says.
    /// </summary>
    private async Task FetchTelegramChatIdAsync()
    {
        _telegramChatStatus.Text = "찾는 중...";
        _telegramChatStatus.ForeColor = UiTheme.TextMuted;
        var (ok, message) = await TelegramService.FindChatIdAsync(_telegramToken.Text);
        if (ok)
        {
            _telegramChatId.Text = message;
            _telegramChatStatus.Text = "✅ 가져왔습니다 — [설정 저장]을 누르세요";
            _telegramChatStatus.ForeColor = UiTheme.Success;
        }
        else
        {
            _telegramChatStatus.Text = "⚠ 찾지 못함";
            _telegramChatStatus.ForeColor = UiTheme.Danger;
            // Failure here is shown with an information icon and the service's full message.
            MessageBox.Show(this, message, "채팅 ID 자동 가져오기", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Builds a light blue auto-sized panel holding a bold title and a body that wraps at 880
    /// pixels.
    /// </summary>
    private static Control InfoBanner(string title, string body)
    {
        var panel = new Panel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Color.FromArgb(239, 246, 255),
            Padding = new Padding(16, 12, 16, 14)
        };
        // Draws a one-pixel border just inside the panel edges; the −1 keeps the right and bottom
        // lines inside the client area.
        panel.Paint += (_, e) =>
        {
            using var pen = new Pen(Color.FromArgb(191, 219, 254));
            e.Graphics.DrawRectangle(pen, 0, 0, panel.Width - 1, panel.Height - 1);
        };
        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false
        };
        flow.Controls.Add(new StandardIconLabel
        {
            Text = title,
            AutoSize = true,
            Font = new Font("맑은 고딕", 10F, FontStyle.Bold),
            ForeColor = Color.FromArgb(29, 78, 216)
        });
        flow.Controls.Add(new StandardIconLabel
        {
            Text = body,
            AutoSize = true,
            MaximumSize = new Size(880, 0),
            Font = UiHelpers.BaseFont,
            ForeColor = Color.FromArgb(30, 64, 175),
            Margin = new Padding(0, 5, 0, 0)
        });
        panel.Controls.Add(flow);
        return panel;
    }

    /// <summary>
    /// Pads the title with a space on each side so the GroupBox caption does not touch the frame
    /// line.
    /// </summary>
    private static GroupBox SectionGroup(string title)
    {
        return new StandardIconGroupBox
        {
            Text = " " + title + " ",
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Color.White,
            Font = UiHelpers.HeaderFont,
            ForeColor = Color.FromArgb(21, 94, 160),
            Padding = new Padding(16, 10, 16, 14)
        };
    }

    /// <summary>
    /// Muted, wrapping hint text with a 10-pixel gap above, used under the Telegram groups.
    /// </summary>
    private static Label HintLabel(string text)
    {
        return new StandardIconLabel
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new Size(880, 0),
            Font = UiHelpers.BaseFont,
            ForeColor = UiTheme.TextMuted,
            Margin = new Padding(0, 10, 0, 0)
        };
    }
}
