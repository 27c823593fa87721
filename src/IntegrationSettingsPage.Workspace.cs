/*
 * Turns the pages of a TabControl into a settings workspace with a searchable sidebar and one
 * visible section at a time. Each page title is mapped by DescribeSettings to a group, an order, a
 * display title, a description and search words. A sidebar button is built for each page under its
 * group header, and the page's controls move into a hidden host panel. ShowPage is the single
 * switch for which panel is visible: button clicks, tab selection changes, Enter in the search box
 * and filtering all end there, and it builds deferred sections on first display. The business-info
 * page lays out labeled input cards in one or two columns, plus a stamp card that reloads its
 * image after an edit.
 */
using static JalvaTec.UiHelpers;

namespace JalvaTec;

internal sealed partial class IntegrationSettingsPage : UserControl, IPageActivated
{
    // 설정 그룹과 화면에 보이는 항목 이름. 예전 탭 제목으로 검색해도 나오도록
    // 탭 제목과 단어장을 검색어에 함께 둔다.
    private static SettingsSection DescribeSettings(string title) => title switch
    {
        "사업자 정보"          => new("기본 설정", 1, "사업자 정보", "명세서·계산서에 표시할 사업장 정보와 입금 계좌, 도장을 설정합니다.", "상호 회사명 사업자번호 대표자 업태 종목 주소 우편번호 전화 팩스 이메일 은행 계좌 예금주 명세서 안내문 도장 직인 면세사업자 과세유형 국세청"),
        "프린터"              => new("기본 설정", 2, "프린터와 인쇄", "문서별 프린터, 여백·감열지 폭, 명세서 잔액·출하자 표시를 설정합니다.", "프린터 인쇄 출력 여백 용지 A4 A5 영수증 감열지 폭 잘림 세금계산서 견적서 내역서 주문장 전잔액 현잔액 잔액 출하자 생산자 시험인쇄"),
        "추천 매출단가"        => new("기본 설정", 3, "추천 매출단가", "기본 목표·최저 마진율과 거래처·품목별 마진 규칙을 설정합니다.", "마진 마진율 목표 최저 가격 단가 판매 매출단가 절상 원가 오름 경고"),
        "화면 테마"            => new("기본 설정", 4, "화면과 도움말", "화면 색상 테마, 도움말 버튼, 수달 도우미, 툴바 아이콘을 설정합니다.", "테마 색상 색깔 초록 그린 청록 틸 남색 네이비 오렌지 도움말 풍선 툴팁 수달 판다 캐릭터 툴바 아이콘 그림"),

        LanTabTitle      => new("모바일·기기 연결", 1, LanTabTitle, "같은 매장의 여러 PC가 장부 하나를 함께 쓰도록 연결합니다.", "PC 여러대 메인컴 서브컴 본컴 공유기 네트워크 장부공유 동시사용 LAN"),
        "모바일 공유"          => new("모바일·기기 연결", 2, "모바일과 문서 공유", "거래명세서 QR 외부 열람, 매장 내 폰 접속, 모바일 PIN을 설정합니다.", "모바일 휴대폰 스마트폰 QR 명세서 외부공유 매장공유 클라우드 서버 포트 API 발행키 PIN 연결된폰 끊기"),
        HhtTabTitle      => new("모바일·기기 연결", 3, "PDA·스캐너 연결", "이 PC의 USB 바코드 스캐너 동작과 무선 PDA 앱 연결을 설정합니다.", "PDA 핸드터미널 바코드 스캐너 리더기 USB 포스식 안드로이드 앱 매입 반품 연결번호 페어링 명령바코드"),
        "텔레그램 봇"           => new("모바일·기기 연결", 4, "텔레그램 연결", "텔레그램 봇으로 휴대폰 영수증 사진을 자동 수신하도록 연결합니다.", "텔레그램 봇 토큰 사진 영수증 수신 휴대폰 BotFather 채팅ID 일일마감"),
        "AI / OCR"            => new("모바일·기기 연결", 5, "AI 영수증 스캔", "영수증 인식 AI 엔진, 일·월 사용 한도, 인식 동의를 설정합니다.", "AI OCR 인공지능 영수증 사진 스캔 Gemini OpenAI API 사용량 한도 동의 철회"),

        TradeLinkTabTitle      => new("외부·신고 연동", 1, TradeLinkTabTitle, "바로장부 사용 거래처와 전자 거래명세서를 주고받도록 설정합니다.", "거래처 명세서 전자명세서 주고받기 시범 수신 발신 보내기 받기 승인 차단 사업자번호 공동구매"),
        PilotTabTitle          => new("외부·신고 연동", 2, PilotTabTitle, "거래처 명세서·공동구매, 외부 장부 보기 등 시범 기능을 신청·관리합니다.", "시범 파일럿 신청 승인 취소 거래처명세서 공동구매 밖에서장부보기 외부조회 LTE 중계"),
        SiteAccountsTabTitle   => new("외부·신고 연동", 3, SiteAccountsTabTitle, "축산물이력제·수입축산물·수입농산물 유통이력 신고 계정을 저장합니다.", "신고 사이트 계정 아이디 비밀번호 축산물이력제 국내축산물 수입축산물 유통이력 mtrace meatwatch PASS naqs 소고기 돼지고기"),
        "국세청 / 팝빌"        => new("외부·신고 연동", 4, "전자발행 연결", "국세청 사업자 상태조회 API 키와 전자세금계산서 연동 방식을 안내합니다.", "전자세금계산서 전자계산서 세금계산서 국세청 팝빌 API 연동 가입 인증서 전자발행"),
        "공공데이터 API"       => new("외부·신고 연동", 5, "사업자 조회 연결", "공공데이터포털 인증키를 등록해 거래처 휴·폐업 상태를 조회합니다.", "공공데이터 API 포털 사업자번호 휴업 폐업 과세유형 상태조회 인증키 data.go.kr"),

        "백업/복구"            => new("관리", 1, "백업과 복구", "장부 자동 백업, USB·NAS 외부 백업, 이전 백업 복원을 관리합니다.", "데이터 백업 복구 복원 자동백업 보관일수 USB NAS 외부 원드라이브 OneDrive 구글 MYBOX 클라우드백업 새PC 옮기기"),
        SecurityTabTitle  => new("관리", 2, "로그인과 비밀번호", "시작 시 비밀번호 확인 여부와 관리자 비밀번호를 설정합니다.", "보안 로그인 비밀번호 암호 관리자 잠금 시작 초기화 분실 잊음 삭제확인"),
        StartupTabTitle   => new("관리", 3, StartupTabTitle, "윈도우 시작 시 자동 실행(트레이 숨김)과 라벨출력기 표시를 설정합니다.", "시작 자동실행 윈도우 부팅 트레이 숨기기 아이콘 폰사진 전송대기 본컴 메인컴 라벨출력기 작업장 재고주문판"),
        "원격지원"             => new("관리", 4, "원격지원", "상담원 원격지원 창 실행과 새 원격지원 시험 사용을 설정합니다.", "원격 지원 상담원 화면공유 시험 RustDesk"),
        "사용통계"              => new("관리", 5, "개인정보와 사용 통계", "익명 기능 사용 통계 참여 여부와 전송 서버를 설정합니다.", "통계 사용통계 개인정보 제품개선 동의 철회 익명 Umami"),
        "업데이트"             => new("관리", 6, "프로그램 업데이트", "현재 버전을 확인하고 새 버전 업데이트를 검사합니다.", "업데이트 버전 새버전 서버 주소 자동업데이트"),

        _                      => new("외부·신고 연동", 99, title, "연결 정보와 사용 환경을 설정합니다.", title)
    };

    /// <summary>
    /// Returns a root layout that does not contain the TabControl itself; the pages are only read
    /// for titles and controls. It also stores ShowSettingsSelection and FilterSections in fields
    /// so they can be called after this method returns.
    /// </summary>
    private Control BuildSettingsWorkspace(TabControl tabs)
    {
        // Compact mode narrows the gaps and heights used below and hides the save hint.
        bool compact = ScreenMode.IsCompact;
        int groupGap = compact ? 6 : 14;
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty,
            BackColor = UiTheme.PanelBg
        };
        // The sidebar column is fixed at 224 px and the body takes all remaining width.
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 224));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        // The three rows are search (auto height), navigation (fills the rest) and save hint (auto
        // height).
        var sidebar = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 3,
            ColumnCount = 1,
            BackColor = UiTheme.Surface,
            Padding = new Padding(12),
            Margin = new Padding(0, 0, 18, 0)
        };
        // Repaints a one-pixel border in the section colour around the sidebar on every paint.
        sidebar.Paint += (s, e) =>
            ControlPaint.DrawBorder(e.Graphics, sidebar.ClientRectangle, UiTheme.SectionBorder, ButtonBorderStyle.Solid);
        sidebar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        sidebar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        sidebar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        sidebar.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var search = new TextBox
        {
            Dock = DockStyle.Top,
            PlaceholderText = "설정 검색 (예: 도장, 감열, 백업)",
            AccessibleName = "설정 검색",
            Margin = new Padding(0, 0, 0, 10)
        };
        // Top-down flow with no wrapping and AutoScroll gives a single scrolling column; item
        // widths are set by the ClientSizeChanged handler further down.
        var nav = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Margin = Padding.Empty
        };
        // A MaximumSize of width 184 with height 0 makes the hint wrap at 184 px and grow only in
        // height.
        var saveHint = new StandardIconLabel
        {
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(184, 0),
            ForeColor = UiTheme.TextMuted,
            Margin = new Padding(2, 10, 0, 0),
            Text = SaveHint,
            Visible = !compact
        };
        sidebar.Controls.Add(search, 0, 0);
        sidebar.Controls.Add(nav, 0, 1);
        sidebar.Controls.Add(saveHint, 0, 2);
        root.Controls.Add(sidebar, 0, 0);

        // The rows are heading, description, then a content area that fills the rest.
        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Margin = Padding.Empty,
            BackColor = UiTheme.PanelBg
        };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var heading = new StandardIconLabel
        {
            AutoSize = true,
            Font = UiHelpers.HeaderFont,
            ForeColor = UiTheme.TitleColor,
            Margin = new Padding(2, 4, 0, 6)
        };
        var description = new StandardIconLabel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            ForeColor = UiTheme.TextSecondary,
            Margin = new Padding(2, 0, 0, compact ? 6 : 14)
        };
        // Every section's host panel is docked Fill inside this panel, so they overlap, and
        // ShowPage keeps at most one of them Visible.
        var content = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            BackColor = UiTheme.PanelBg
        };
        body.Controls.Add(heading, 0, 0);
        body.Controls.Add(description, 0, 1);
        body.Controls.Add(content, 0, 2);
        root.Controls.Add(body, 1, 0);

        // 좌측 메뉴에 TabPage Text를 그대로 노출하지 않기 위해 기존 탭 Control은 숨긴 보관소로만
        // 쓴다. 모든 설정 저장 함수가 같은 Name의 Control을 계속 참조하므로 저장 경로는 유지된다.
        EnableDoubleBuffer(root, true);
        EnableDoubleBuffer(body, true);
        EnableDoubleBuffer(content, true);
        // This is the single list every handler below searches. Its order is group order and then
        // Order within a group, so "first visible entry" always means the topmost visible sidebar
        // button.
        var entries = new List<(TabPage Page, SettingsSection Section, Button Button, Panel Panel)>();
        // Pages returned by deferred builders are kept here so they are disposed along with this
        // control.
        var builtPages = new List<TabPage>();
        var groups = new List<(string Name, Panel Header)>();
        var groupFont = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
        var itemFont = UiHelpers.BaseFont;
        var itemSelectedFont = new Font("맑은 고딕", 9f, FontStyle.Bold);
        // 그룹 표시 순서: 기본 설정 → 모바일·기기 연결 → 외부·신고 연동 → 관리.
        string[] groupOrder = new[] { "기본 설정", "모바일·기기 연결", "외부·신고 연동", "관리" };
        // DescribeSettings only yields these four group names (unknown titles fall to "외부·신고 연동"
        // with Order 99), so every tab page gets exactly one button under one header.
        for (int gi = 0; gi < groupOrder.Length; gi++)
        {
            string group = groupOrder[gi];
            // The first header gets a 2 px top margin and later ones get groupGap (6 or 14). The
            // 176 px width is only initial; the nav resize handler overrides it.
            var header = new Panel
            {
                Width = 176,
                Height = compact ? 26 : 30,
                BackColor = UiTheme.HeaderBg,
                Margin = new Padding(0, gi == 0 ? 2 : groupGap, 0, compact ? 2 : 4)
            };
            header.Paint += (s, e) =>
                ControlPaint.DrawBorder(e.Graphics, header.ClientRectangle, UiTheme.SectionBorder, ButtonBorderStyle.Solid);
            header.Controls.Add(new StandardIconLabel
            {
                Text = group,
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 4, 0),
                Font = groupFont,
                ForeColor = UiTheme.TitleColor,
                BackColor = System.Drawing.Color.Transparent
            });
            groups.Add((group, header));
            nav.Controls.Add(header);

            // OrderBy is a stable sort, so pages with equal Order keep their TabPages order. For
            // example, several unrecognised titles all at 99 stay in tab order at the end of their
            // group.
            TabPage[] pages = tabs.TabPages.Cast<TabPage>()
                .Where(p => DescribeSettings(p.Text).Group == group)
                .OrderBy(p => DescribeSettings(p.Text).Order)
                .ToArray();
            foreach (TabPage page in pages)
        {
            // The button shows the section title from DescribeSettings, not the raw tab text.
            SettingsSection section = DescribeSettings(page.Text);
            var button = new StandardActionButton
            {
                Text = section.Title,
                AccessibleName = section.Title,
                Width = 176,
                Height = compact ? 30 : 34,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Padding = new Padding(18, 0, 6, 0),
                Font = itemFont,
                FlatStyle = FlatStyle.Flat,
                BackColor = UiTheme.Surface,
                ForeColor = UiTheme.TextStrong,
                UseVisualStyleBackColor = false,
                Margin = new Padding(0, 0, 0, 2),
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = UiTheme.AccentSoft;
            var host = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = UiTheme.PanelBg,
                Padding = new Padding(2, 2, 10, 16),
                Visible = false
            };
            // The children are copied to an array first, because adding a control to host removes
            // it from page.Controls, which would change the collection while it is being
            // enumerated.
            Control[] pageChildren = page.Controls.Cast<Control>().ToArray();
            host.Controls.AddRange(pageChildren);
            content.Controls.Add(host);
            // The host starts hidden and only becomes visible through ShowPage.
            entries.Add((page, section, button, host));
            // Setting SelectedTab may fire SelectedIndexChanged, which already calls ShowPage. The
            // explicit call covers the case where this tab was already selected and no event
            // fires. A second call is harmless because the builder in Tag is cleared after the
            // first build.
            button.Click += (s, e) =>
            {
                tabs.SelectedTab = page;
                ShowPage(page);
                description.Focus();
            };
            nav.Controls.Add(button);
            }
        }

        // This field is shared by ShowPage (which writes it), the SelectedIndexChanged guard and
        // FilterSections.
        TabPage? displayedPage = null;

        // 이 화면은 설정이므로 모양보다 의도대로 저장되는지가 중요하다.
        // 다른 화면에서 오면 항상 첫 번째 설정으로 시작하고, 한 번에 하나만 표시한다.
        void ShowSettingsSelection()
        {
            // FirstOrDefault on a list of value tuples returns a default tuple when no button is
            // visible. Its Page is then null, and ShowPage(null) hides every panel and blanks the
            // heading.
            TabPage? first = entries.FirstOrDefault(x => x.Button.Visible).Page;
            if (first is not null) tabs.SelectedTab = first;
            ShowPage(first);
        }

        // Chooses the active entry by reference. A null page, or one not in entries, leaves every
        // panel hidden.
        void ShowPage(TabPage? page)
        {
            // Layout is suspended on the whole user control so the moves and visibility changes
            // are applied in one pass. The finally block resumes it even if a builder throws.
            SuspendLayout();
            try
            {
                foreach (var entry in entries)
                {
                    bool active = ReferenceEquals(entry.Page, page);
                    // Tag holds the section's builder until it is first shown. The emptied page is
                    // kept for disposal; Tag is cleared only after a successful build.
                    if (active && entry.Page.Tag is Func<TabPage> build)
                    {
                        // If build throws, the exception leaves ShowPage after layout resumes.
                        // Entries after this one in the loop keep their previous visibility, and
                        // Tag still holds the builder, so the next display retries the build.
                        TabPage built = build();
                        builtPages.Add(built);
                        // The children are copied to an array again, because moving each control
                        // out of built.Controls shrinks that collection.
                        entry.Panel.Controls.AddRange(built.Controls.Cast<Control>().ToArray());
                        entry.Page.Tag = null;
                        // Printer selections need the section's controls, so they load after the move.
                        if (entry.Page.Text == "프린터") LoadPrinterSelections();
                    }
                    // Across the loop, at most one panel ends up Visible, and its button gets the
                    // bold font and accent background.
                    entry.Panel.Visible = active;
                    entry.Button.Font = active ? itemSelectedFont : itemFont;
                    entry.Button.BackColor = active ? UiTheme.AccentSoft : UiTheme.Surface;
                }
                // With no page, the heading and description are blanked instead of showing stale
                // text.
                if (page is null)
                {
                    heading.Text = "";
                    description.Text = "";
                }
                else
                {
                    SettingsSection section = DescribeSettings(page.Text);
                    heading.Text = section.Title;
                    description.Text = section.Description;
                }
                displayedPage = page;
            }
            finally { ResumeLayout(true); }
        }

        // Returns early only when the newly selected tab is already the displayed page. While
        // displayedPage is null, every change goes through to ShowPage.
        tabs.SelectedIndexChanged += (s, e) =>
        {
            if (displayedPage is not null && ReferenceEquals(tabs.SelectedTab, displayedPage)) return;
            ShowPage(tabs.SelectedTab);
        };
        // Stored in a field so the selection can be reset to the first visible section after this
        // method returns.
        _showSettingsSelection = ShowSettingsSelection;

        // Expects a query that is already trimmed and lower-cased, and an empty query matches
        // everything. ToLowerInvariant matters only for Latin text: "pda" matches the "PDA"
        // keyword of the PDA section, and "감열" matches "감열지" in the printer keywords.
        static bool FilterMatches(string query, string tabTitle, SettingsSection section) =>
            query.Length == 0
            || tabTitle.ToLowerInvariant().Contains(query)
            || section.Title.ToLowerInvariant().Contains(query)
            || section.Description.ToLowerInvariant().Contains(query)
            || section.Keywords.ToLowerInvariant().Contains(query);

        // Updates button visibility first, then the group headers, and only then moves the display
        // if the current section was filtered out. If nothing matches, the current panel stays
        // shown even though its button is hidden.
        void FilterSections()
        {
            string query = search.Text.Trim().ToLowerInvariant();
            foreach (var entry in entries)
                entry.Button.Visible = !_hiddenSections.Contains(entry.Page.Text) && FilterMatches(query, entry.Page.Text, entry.Section);
            foreach (var (name, header) in groups)
                header.Visible = entries.Any(e => e.Section.Group == name && e.Button.Visible);
            if (displayedPage is not null && entries.Any(e => ReferenceEquals(e.Page, displayedPage) && !e.Button.Visible))
            {
                TabPage? firstVisible = entries.FirstOrDefault(e => e.Button.Visible).Page;
                if (firstVisible is not null)
                {
                    tabs.SelectedTab = firstVisible;
                    ShowPage(firstVisible);
                }
            }
        }
        // Stored so the filter can be re-applied after this method returns.
        _applySectionFilter = FilterSections;
        search.TextChanged += (s, e) => FilterSections();
        // Enter를 누르면 첫 항목으로 바로 이동한다.
        search.KeyDown += (s, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            // SuppressKeyPress stops the Enter key press from reaching the text box.
            e.SuppressKeyPress = true;
            TabPage? target = entries.FirstOrDefault(x => x.Button.Visible).Page;
            if (target is null) return;
            tabs.SelectedTab = target;
            ShowPage(target);
        };
        nav.ClientSizeChanged += (s, e) =>
        {
            // Every header and button is stretched to the nav's client width, with a 120 px
            // minimum. For example, a width of 200 makes all items 200 wide, while a width of 100
            // makes them 120 wide.
            int width = Math.Max(120, nav.ClientSize.Width);
            foreach (Control item in nav.Controls) item.Width = width;
        };
        // groupFont and the deferred-built pages are released when this control is disposed.
        Disposed += (s, e) => { groupFont.Dispose(); foreach (TabPage built in builtPages) built.Dispose(); };
        // The filter runs first so that _hiddenSections is applied before the first visible
        // section is chosen.
        FilterSections();
        ShowSettingsSelection();
        return root;
    }

    /// <summary>
    /// Builds a vertically scrolling page of cards. The inputs are the page's existing member
    /// controls and helper-built inputs, placed into labeled cards.
    /// </summary>
    private Control BuildCompanySettings()
    {
        var host = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTheme.PanelBg, MinimumSize = new System.Drawing.Size(40, 40) }; // Mono: squeezed below a scrollbar's width, an AutoScroll panel stops laying out
        // Docked at the top with AutoSize GrowAndShrink, the flow panel's height follows its
        // cards, which lets the host scroll vertically.
        var cards = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        host.Controls.Add(cards);
        EnableDoubleBuffer(host, true);
        EnableDoubleBuffer(cards, true);

        cards.Controls.Add(CompanyCard("사업자 기본 정보", "사업자등록증 기준으로 입력합니다.",
            ("상호 / 회사명", _companyName), ("사업자등록번호", CompanyBizNoWithNts()),
            ("대표자", _companyRep), ("업태", _companyBizType), ("종목", _companyBizCategory)));
        cards.Controls.Add(CompanyCard("주소와 연락처", "거래명세서 공급자란에 표시됩니다.",
            ("우편번호", CompanyPostcodeInput()), ("기본 주소", _companyAddress),
            ("상세 주소", _companyAddressDetail), ("전화번호", CompanyNumberInput(_companyPhone, false)),
            ("팩스", CompanyNumberInput(_companyFax, false)), ("이메일 1", _companyEmail), ("이메일 2", _companyEmail2)));
        cards.Controls.Add(CompanyCard("입금받을 계좌", "명세서에 안내할 입금 계좌입니다. (은행 자동조회와 별개)",
            ("은행명", _companyBankName), ("계좌번호", _companyAccountNo),
            ("예금주", _companyAccountHolder)));
        cards.Controls.Add(CompanyCard("명세서 안내문", "명세서 하단 문구입니다. 비우면 기본 문구를 씁니다.",
            ("안내 문구", _companyNotes)));
        cards.Controls.Add(CompanyCard("명세서 도장", "거래명세서·견적서·종이 세금계산서에 찍힐 도장입니다. (선택 즉시 저장)",
            ("도장", StampCardBody())));
        // lastCardWidth skips redundant passes, and arranging blocks re-entry while a pass is
        // running.
        int lastCardWidth = -1;
        bool arranging = false;

        // 창이 넓으면 카드를 두 열로, 좁으면 한 열로 놓는다.
        void ArrangeBusinessInfoCards()
        {
            // Re-entry is possible because changing card sizes can change the host's client size
            // (for example, when a scrollbar appears), which fires ClientSizeChanged again.
            if (arranging) return;
            int available = host.ClientSize.Width;
            if (available <= 0) return;
            // Two columns need at least 944 px. With 1000 px available, that gives 2 columns and
            // cardWidth = max(460, 500 − 12) = 488. With 700 px it gives 1 column at 688, and with
            // 400 px the cards stay at 460 and the host scrolls.
            int columns = available >= 2 * (460 + 12) ? 2 : 1;
            int cardWidth = Math.Max(460, available / columns - 12);
            if (cardWidth == lastCardWidth) return;
            arranging = true;
            cards.SuspendLayout();
            try
            {
                foreach (Control card in cards.Controls)
                    card.MinimumSize = new System.Drawing.Size(cardWidth, 0);
                lastCardWidth = cardWidth;
            }
            finally
            {
                cards.ResumeLayout(true);
                arranging = false;
            }
        }

        host.ClientSizeChanged += (s, e) => ArrangeBusinessInfoCards();
        // Also arranges once the handle exists, in case the size was set before any
        // ClientSizeChanged could run the layout.
        host.HandleCreated += (s, e) => ArrangeBusinessInfoCards();
        return host;
    }

    /// <summary>
    /// Builds a 72 px preview, a status line and a pick button. The image is loaded from
    /// CompanyInfo now and again after each successful edit.
    /// </summary>
    private Control StampCardBody()
    {
        var row = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = true,
            Margin = Padding.Empty
        };
        var pic = new PictureBox
        {
            Size = new System.Drawing.Size(72, 72),
            SizeMode = PictureBoxSizeMode.Zoom,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = System.Drawing.Color.White,
            Margin = new Padding(0, 0, 10, 0)
        };
        var info = new StandardIconLabel
        {
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(300, 0),
            ForeColor = UiTheme.TextSecondary,
            Margin = new Padding(0, 4, 0, 6)
        };

        void RefreshStampCard()
        {
            // The previous image is disposed before being replaced, because the picture box holds
            // the only reference to it here.
            pic.Image?.Dispose();
            pic.Image = CompanyInfo.LoadStampImage();
            // The status text depends only on whether LoadStampImage returned an image or null.
            info.Text = pic.Image is null
                ? "등록된 도장이 없습니다."
                : "등록된 도장이 명세서에 찍힙니다.";
        }

        var pick = UiHelpers.SoftButton("🔴 도장 선택·편집");
        // A cancelled browse or a failed edit returns without touching the card. On success, the
        // CompanyInfo cache is invalidated before RefreshStampCard reloads the image.
        pick.Click += (s, e) =>
        {
            string? path = UiHelpers.BrowseImage("명세서에 찍을 도장(또는 직인 스캔본) 선택");
            if (string.IsNullOrEmpty(path)) return;
            if (!UiHelpers.EditStampAndSave(path)) return;
            CompanyInfo.InvalidateCache();
            RefreshStampCard();
        };
        var picks = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = Padding.Empty
        };
        picks.Controls.AddRange(new Control[] { info, pick });
        row.Controls.AddRange(new Control[] { pic, picks });
        RefreshStampCard();
        return row;
    }

    /// <summary>
    /// Builds a two-column card with a 128 px label column. Row 0 holds the title and row 1 the
    /// help text, both spanning two columns, and each field then takes one row starting at row 2.
    /// </summary>
    private static Control CompanyCard(string title, string description,
        params (string Label, Control Input)[] fields)
    {
        var card = new TableLayoutPanel
        {
            Width = 460,
            // 값이 바뀌어도 입력칸 높이를 따로 재배치하지 않도록 고정폭+자동높이로 둔다.
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            BackColor = UiTheme.Surface,
            // 위쪽은 카드 이름, 아래쪽은 입력칸 자체의 여백 덕분에 큰 글씨가 붙지 않는다.
            Padding = new Padding(20, 18, 20, 16),
            Margin = new Padding(0, 0, 12, 12)
        };
        UiHelpers.EnableDoubleBuffer(card, true);
        card.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 128));
        card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var title_label = new StandardIconLabel
        {
            Text = title,
            AutoSize = true,
            ForeColor = UiTheme.TitleColor,
            Font = UiHelpers.HeaderFont,
            Margin = new Padding(8, 0, 0, 4)
        };
        card.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        card.Controls.Add(title_label, 0, 0);
        card.SetColumnSpan(title_label, 2);
        var help = new StandardIconLabel
        {
            Text = description,
            AutoSize = true,
            Dock = DockStyle.Top,
            ForeColor = UiTheme.TextMuted,
            Margin = new Padding(8, 0, 0, 16)
        };
        card.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        card.Controls.Add(help, 0, 1);
        card.SetColumnSpan(help, 2);
        card.Paint += (s, e) => ControlPaint.DrawBorder(e.Graphics,
            card.ClientRectangle, UiTheme.SectionBorder, ButtonBorderStyle.Solid);
        // contentRow is also used as TabIndex, so keyboard focus moves down the rows in field
        // order.
        int contentRow = 2;
        // 라벨별로 정한 폭이 있는 칸은 카드가 넓어져도 그 폭까지만 늘린다.
        var fixedInputs = new List<(Control Input, int Width)>();
        foreach (var (label, input) in fields)
        {
            card.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            card.Controls.Add(new StandardIconLabel
            {
                Text = label,
                AutoSize = true,
                Font = CompanyFieldLabelFont,
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 7, 8, 14)
            }, 0, contentRow);
            // 기본 TextBox의 Fixed3D 테두리 대신 실선으로 통일한다.
            if (input is TextBox boxed) boxed.BorderStyle = BorderStyle.FixedSingle;
            // A positive width from CompanyFieldWidth keeps the input unstretched and anchored
            // top-left, with its width capped later. A width of 0 docks it to fill the column.
            int width = CompanyFieldWidth(label);
            if (width > 0)
            {
                // Dock 없이 위치는 Top-Left에 두고, 실제 폭은 ArrangeCardFields에서 맞춘다.
                input.Dock = DockStyle.None;
                input.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                fixedInputs.Add((input, width));
            }
            else input.Dock = DockStyle.Top;
            // 글씨와 칸이 붙지 않도록 라벨–칸 여백·하단 여백을 여유 있게 둔다.
            input.Margin = new Padding(0, 3, 0, 12);
            input.AccessibleName = label;
            input.TabIndex = contentRow;
            card.Controls.Add(input, 1, contentRow);
            contentRow++;
        }
        // Caches the last usable width so repeated size events do nothing unless it changes.
        int lastAvailable = -1;

        void ArrangeCardFields()
        {
            // The width comes from the MinimumSize set by ArrangeBusinessInfoCards, not from the
            // card's current Width, and is never below 460. At a 488 minimum: available = 488 − 40
            // − 128 = 320, so the 380 px business number field becomes 320 while 300 px fields
            // stay 300.
            int cardWidth = Math.Max(card.MinimumSize.Width, 460);
            int available = cardWidth - card.Padding.Horizontal - 128;
            // A non-positive or unchanged width skips the pass.
            if (available <= 0 || available == lastAvailable) return;
            lastAvailable = available;
            // Caps the help text at the card's inner width so it wraps. At 460, that is 460 − 40 −
            // 8 = 412 px.
            help.MaximumSize = new System.Drawing.Size(Math.Max(1, cardWidth - card.Padding.Horizontal - help.Margin.Horizontal), 0);
            foreach (var (input, width) in fixedInputs)
                input.Width = Math.Min(width, Math.Max(80, available - input.Margin.Horizontal));
        }

        // SizeChanged reruns the sizing, and because MinimumSize is read, only a changed minimum
        // alters the result.
        card.SizeChanged += (s, e) => ArrangeCardFields();
        card.HandleCreated += (s, e) => ArrangeCardFields();
        // Runs once immediately so fixed-width inputs have their widths before the card is first
        // shown.
        ArrangeCardFields();
        return card;
    }

    // 라벨별 TextBox 폭. 0이면 칸을 카드 폭에 맞춰 늘린다.
    internal static int CompanyFieldWidth(string label) => label switch
    {
        "상호 / 회사명" or "업태" or "이메일 1" or "이메일 2" => 300,
        "사업자등록번호" => 380,
        "팩스" or "전화번호" or "계좌번호" or "우편번호" => 240,
        "대표자" or "은행명" or "예금주" => 170,
        _ => 0
    };
}
